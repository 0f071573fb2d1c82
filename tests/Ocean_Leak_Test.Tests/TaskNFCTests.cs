/*
 * A TaskNFC that was never started answers "Not Initialize" to both an ID read and a reset.
 */
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class TaskNFCTests
    {
        [Fact]
        public void ReaderNotStartedAnswersNotInitialize()
        {
            TaskNFC reader = new TaskNFC();
            Assert.Equal("Not Initialize", reader.GetNFCID());
            Assert.Equal("Not Initialize", reader.Reset());
        }
    }
}
