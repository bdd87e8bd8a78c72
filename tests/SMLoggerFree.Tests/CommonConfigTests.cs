/*
 * Checks that CommonConfig's report type selection stays consistent. A fresh config must start on
 * a key of reportTypes, and selecting any entry of ReportTypesList must turn on exactly one of the
 * six over/low voltage, strength and power flags.
 */
using SMLoggerFree.Data;
using System.Linq;
using Xunit;

namespace SMLoggerFree.Tests
{
    public class CommonConfigTests
    {
        [Fact]
        public void StartingReportTypeIsAKeyOfTheReportTypes()
        {
            var config = new CommonConfig();
            Assert.Contains(config.SelectedReportType, config.reportTypes.Keys);
        }

        [Fact]
        public void EachReportTypeSelectsExactlyOneTable()
        {
            var config = new CommonConfig();
            // Types come from ReportTypesList but are checked against reportTypes.Keys, so each
            // listed name must also be a key there.
            foreach (string type in config.ReportTypesList)
            {
                config.SelectedReportType = type;
                Assert.Contains(type, config.reportTypes.Keys);
                bool[] flags =
                {
                    config.SelectedReportOverVoltage, config.SelectedReportLowVoltage,
                    config.SelectedReportOverStrength, config.SelectedReportLowStrength,
                    config.SelectedReportOverPower, config.SelectedReportLowPower,
                };
                // Exactly one flag must be set, so a type that sets none, or leaves an earlier
                // type's flag on, fails.
                Assert.Equal(1, flags.Count(flag => flag));
            }
        }
    }
}
