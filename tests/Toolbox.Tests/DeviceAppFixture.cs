using CloudExport.App.Services;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;
using CloudExport.Tests;
using Microsoft.Extensions.DependencyInjection;

namespace Toolbox.Tests;

/// <summary>
/// The device web app (027) as tests/CloudExport.Tests' WebAppFixture starts it, with one job in its database. Its UDP
/// discovery server is left out: it takes the fixed port 7003, which tests/CloudExport.Tests' web app answers discovery on.
/// </summary>
public sealed class DeviceAppFixture : WebAppFixture
{
    public DeviceAppFixture()
        : base("DeviceName=Pump 7\nDbType=SQLite\nMaxDBSizeMB=1000\nDbStorage=SD\nSdPartition=/dev/sda1\nSdMountPoint=/mnt/sd\n",
            services => services.Remove(services.Single(s => s.ImplementationType == typeof(UdpServerHostedService))))
    {
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await Host.Services.GetRequiredService<IDBWriter>().CreateNewJobAsync(new Job("Job 1", Job.JobTypes.Job, new List<Unit>()));
    }
}
