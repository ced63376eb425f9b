/*
 * Calls each public operation of ConfigureTools and Detach once and checks the refusal result.
 * Each test asserts the returned status and what happens to every out or ref argument: sizes
 * become zero, read data becomes empty, messages hold the status name, and host, detach and key
 * outputs stay null.
 */
using Aladdin.HASP;
using SafeNet.Sentinel;
using SuperMap.License;
using Xunit;

namespace SuperMap.Tests
{
    // The licence runtime is the refusing stand-in, so each job is checked on its refusal path.
    public class LicenseTests
    {
        [Fact]
        public void SetConfigReturnsTheAdminStatus()
        {
            // SetConfig returns an AdminStatus rather than a bool, so the status itself is
            // compared.
            Assert.Equal(AdminStatus.Refused, ConfigureTools.SetConfig(true, new[] { "localhost" }, false, new[] { "10.0.0.1" }));
        }

        [Fact]
        public void GetMemorySizeGivesZeroAndTheStatus()
        {
            int size;
            string message = null;
            Assert.False(ConfigureTools.GetMemorySize("1", out size, ref message));
            // On failure, the out size is set to 0 rather than left unassigned.
            Assert.Equal(0, size);
            // The ref message receives the status name as text.
            Assert.Equal("Refused", message);
        }

        [Fact]
        public void ReadMemoryEmptiesTheData()
        {
            string data = "old", message = null;
            Assert.False(ConfigureTools.ReadMemory("1", ref data, ref message));
            // The ref data is cleared to an empty string, not left as "old".
            Assert.Equal("", data);
            Assert.Equal("Refused", message);
        }

        [Fact]
        public void WriteMemoryGivesTheStatus()
        {
            string message = null;
            Assert.False(ConfigureTools.WriteMemory("1", "text", ref message));
            Assert.Equal("Refused", message);
        }

        [Fact]
        public void GetHostIDGivesNoInfo()
        {
            string info;
            Assert.Equal(HaspStatus.Refused, new Detach().GetHostID(out info));
            // On refusal, the host id output is null rather than empty.
            Assert.Null(info);
        }

        [Fact]
        public void DetachLicenseGivesNoH2R()
        {
            string h2r;
            Assert.Equal(HaspStatus.Refused, new Detach().DetachLicense(60, "1", "host", out h2r));
            Assert.Null(h2r);
        }

        [Fact]
        public void CancelDetachGivesNoR2H()
        {
            string r2h;
            Assert.Equal(HaspStatus.Refused, new Detach().CancelDetach("1", out r2h));
            Assert.Null(r2h);
        }

        [Fact]
        public void GetKeyInfoLeavesKeyInfoNullForAllKeysAndOne()
        {
            KeyInfo[] keyInfo;
            // Checked both with a null key id, meaning all keys, and with one key id. Both leave
            // the array null.
            Assert.Equal(HaspStatus.Refused, new Detach().GetKeyInfo(out keyInfo, null));
            Assert.Null(keyInfo);
            Assert.Equal(HaspStatus.Refused, new Detach().GetKeyInfo(out keyInfo, "1"));
            Assert.Null(keyInfo);
        }

        [Fact]
        public void UpdateInfoGivesTheStatus()
        {
            Assert.Equal(HaspStatus.Refused, new Detach().UpdateInfo("<update/>"));
        }
    }
}
