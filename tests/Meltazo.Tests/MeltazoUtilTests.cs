/*
 * Round-trips current-user registry values: a long stored as a QWORD reads back as the same long,
 * a string reads back unchanged, and a missing value gives the default. The test sub key is
 * deleted at the end.
 */
using Microsoft.Win32;
using System;
using Xunit;

namespace Meltazo.Tests
{
    public class MeltazoUtilTests
    {
        [Fact]
        public void RegistryValuesReadBackAsStored()
        {
            // ToBinary gives a long, so the value takes the QWord path.
            long lastCheck = DateTime.Now.ToBinary();
            MeltazoUtil.SetCurrentUserRegistryKey("Tests", "LastCheck", lastCheck);
            MeltazoUtil.SetCurrentUserRegistryKey("Tests", "Version", "1.1.0");

            Assert.Equal(lastCheck, MeltazoUtil.GetCurrentUserRegistryKey("Tests", "LastCheck", (long)0));
            Assert.Equal("1.1.0", MeltazoUtil.GetCurrentUserRegistryKey("Tests", "Version", "0.0.0"));
            Assert.Equal("0.0.0", MeltazoUtil.GetCurrentUserRegistryKey("Tests", "Missing", "0.0.0"));

            // Removes only the test's sub key and leaves the rest of Software\Meltazo.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Meltazo\Tests");
        }
    }
}
