/*
 * MVC controller for device pages. ChannelsJob1 takes the job of the data-port entry at index 0
 * and reads the last value of each of its channels. When there is no such job or the read returns
 * null, the view gets an empty sequence instead.
 */
using CloudExport.DataReader;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace CloudExport.App.Controllers
{
    /// <summary>
    /// Device pages
    /// </summary>
    public class DeviceController : Controller
    {
        private readonly DataPortsMng _dataPortsMng;
        private readonly IChannelDataRepository _channelDataRepository;

        public DeviceController(DataPortsMng dataPortsMng, IChannelDataRepository channelDataRepository)
        {
            _dataPortsMng = dataPortsMng;
            _channelDataRepository = channelDataRepository;
        }

        /// <summary>
        /// Latest value of each channel of the first job
        /// </summary>
        public async Task<IActionResult> ChannelsJob1()
        {
            var job = _dataPortsMng.GetDataPortsJob(0)?.Job;
            IEnumerable<ChannelData> data = job != null
                ? await _channelDataRepository.ReadLastValuesByJobAndUnitIds(job.Id)
                : null;
            return View(data ?? Enumerable.Empty<ChannelData>());
        }
    }
}
