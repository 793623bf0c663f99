using CloudExport.DBLayer.Repositories;
using System;
using System.Threading.Tasks;

namespace CloudExport.DBLayer.Repositories
{
    public partial class DBWriter
	{
		/// <summary>
		/// Wait for DB writer is ready
		/// </summary>
		/// <returns></returns>
		public async Task<bool> WaitForDBAsync()
		{
			while (!IsReady)
			{
				await Task.Delay(new TimeSpan(0, 0, 1));
			}

			return IsReady;
		}
	}
}
