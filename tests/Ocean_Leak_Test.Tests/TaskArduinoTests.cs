/*
 * Uses simulated inputs to check TaskArduino's input event, how its readings map to input lines,
 * and the three ways WaitSensor can end.
 */
using System.Diagnostics;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class TaskArduinoTests
    {
        [Fact]
        public void SimulatedInputsRaiseTheEventAndReadAsTheBoardWires()
        {
            TaskArduino arduino = new TaskArduino();
            int raised = 0;
            arduino.AddEventInput(() => raised++);

            // Input 0 reads as Start; with inputs 3 and 4 low, E-stop and curtain both read as
            // active.
            arduino.SimulateInput(0, true);
            Assert.Equal(1, raised);
            Assert.True(arduino.GetStart());
            Assert.True(arduino.GetEStop());
            Assert.True(arduino.GetCurtain());

            arduino.SimulateInput(3, true);
            arduino.SimulateInput(4, true);
            // Driving inputs 3 and 4 high clears both, so they read inverted.
            Assert.False(arduino.GetEStop());
            Assert.False(arduino.GetCurtain());
        }

        [Fact]
        public void WaitSensorEndsOnSensorCurtainOrTimeout()
        {
            TaskArduino arduino = new TaskArduino();
            arduino.SimulateInput(8, true);
            Stopwatch watch = Stopwatch.StartNew();
            // Input 8 already set, so the wait for sensor 1 returns true at once, well before its
            // timeout.
            Assert.True(arduino.WaitSensor(1, 5000, true));
            Assert.True(watch.ElapsedMilliseconds < 2000);

            arduino.SimulateInput(4, false);
            // With input 4 low the curtain reads as tripped, and the wait aborts with false.
            Assert.False(arduino.WaitSensor(2, 5000, true));

            arduino.SimulateInput(4, true);
            watch.Restart();
            // Sensor 2 is never set, so the wait runs its full 300 ms and returns false.
            Assert.False(arduino.WaitSensor(2, 300, true));
            Assert.True(watch.ElapsedMilliseconds >= 250);
        }
    }
}
