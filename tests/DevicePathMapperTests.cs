/*
 * Checks that drive paths and device paths convert both ways, that a device path naming no drive
 * gives null, and that an unknown drive throws.
 */
using System.IO;
using Core.Utils;
using Xunit;

namespace Core.Tests
{
    public class DevicePathMapperTests
    {
        [Fact]
        public void MapsBothWays_HandsOnWhatNamesNoDrive_AndThrowsForAMissingDrive()
        {
            Assert.Equal(@"C:\x.exe", DevicePathMapper.FromDevicePath(@"\Device\HarddiskVolume3\x.exe"));
            // Volume 3 gives C and volume 26 gives Z.
            Assert.Equal(@"Z:\x.exe", DevicePathMapper.FromDevicePath(@"\Device\HarddiskVolume26\x.exe"));
            Assert.Null(DevicePathMapper.FromDevicePath(@"\Device\Mup\server\x.exe"));

            Assert.Equal(@"\Device\HarddiskVolume3\x.exe", DevicePathMapper.ToDevicePath(@"C:\x.exe"));
            // A value that is not a drive path, here the App session id, comes back unchanged.
            Assert.Equal(CoreProcess.App, DevicePathMapper.ToDevicePath(CoreProcess.App));
            Assert.Throws<FileNotFoundException>(() => DevicePathMapper.ToDevicePath(@"1:\x.exe"));
        }
    }
}
