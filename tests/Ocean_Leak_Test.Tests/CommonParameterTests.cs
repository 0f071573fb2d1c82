/*
 * Checks that ConvertPressure prints kPa with three decimals, prints Pa as the value times 1000
 * with no decimals, and uses Pa for an unknown unit. Parallel test runs are turned off for the
 * assembly, since the tests share static state in CommonParameter.
 */
using Ocean_Leak_Test.Source;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ocean_Leak_Test.Tests
{
    public class CommonParameterTests
    {
        [Fact]
        public void ConvertPressureFormatsByUnitAndFallsBackToTestUnit()
        {
            Assert.Equal("1.500kPa", CommonParameter.ConvertPressure(1.5, "kPa"));
            Assert.Equal("1500Pa", CommonParameter.ConvertPressure(1.5, "Pa"));
            Assert.Equal("1500Pa", CommonParameter.ConvertPressure(1.5, "psi"));
        }
    }
}
