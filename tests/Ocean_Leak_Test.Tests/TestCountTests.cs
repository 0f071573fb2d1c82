/*
 * Checks the derived counters: 3 passes and 1 fail give a total of 4 and a yield of 3 × 100 / 4 =
 * 75, and an empty count gives 0 instead of dividing by zero.
 */
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class TestCountTests
    {
        [Fact]
        public void TotalAndYieldsFollowPassesAndFails()
        {
            TestCount count = new TestCount { Pass = 3, Fail = 1 };
            Assert.Equal(4, count.Total);
            Assert.Equal(75.0, count.Yields);

            Assert.Equal(0.0, new TestCount().Yields);
        }
    }
}
