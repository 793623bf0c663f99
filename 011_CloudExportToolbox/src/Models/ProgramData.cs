/*
 * Data the toolbox shares between its windows: the devices found by discovery or added by IP.
 */
using System.Collections.ObjectModel;

namespace CloudExport.Toolbox.Models
{
    public class ProgramData
    {
        public ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();
    }
}
