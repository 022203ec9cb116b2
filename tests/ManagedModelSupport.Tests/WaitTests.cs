/*
 * Checks, against a TestStand engine, that SafeIncrementer raises a number only until it is
 * disposed, and that the wait helpers block until the other execution threads end, a value falls
 * to its limit, or the execution terminates. Each test starts with mValue at 2, above mLimit at 1,
 * so a limit wait must block until a background thread lowers mValue. Host.Run runs the lambda in
 * a sequence context, and its result must be null for a test to pass.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace ManagedModelSupport.Tests
{
    public class WaitTests
    {
        private readonly Engine mEngine = Host.NewEngine();
        private readonly PropertyObject mValue;
        private readonly PropertyObject mLimit;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own engine and
        /// numbers.
        /// </summary>
        public WaitTests()
        {
            mValue = NewNumber(2);
            mLimit = NewNumber(1);
        }

        private PropertyObject NewNumber(double value)
        {
            PropertyObject number = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Number, false, string.Empty, 0);
            number.SetValNumber(string.Empty, 0, value);
            return number;
        }

        private void LowerValueLater(SequenceContext context, int milliseconds)
        {
            // The new execution thread sleeps and then sets mValue to 1, equal to mLimit, which is
            // what lets a limit wait end.
            context.Execution.NewThread(other => { System.Threading.Thread.Sleep(milliseconds); mValue.SetValNumber(string.Empty, 0, 1); });
        }

        [Fact]
        public void SafeIncrementerRaisesTheNumberForItsLifetimeOnly()
        {
            SafeIncrementer incrementer = new SafeIncrementer(mEngine, mValue);
            Assert.Equal(3, mValue.GetValNumber(string.Empty, 0));

            // The second Dispose must not lower the number again, so it ends at 2, not 1.
            incrementer.Dispose();
            incrementer.Dispose();

            Assert.Equal(2, mValue.GetValNumber(string.Empty, 0));
        }

        [Fact]
        public void WaitsLastUntilTheOtherThreadsEndAndTheValuesFallToTheirLimits()
        {
            Assert.Null(Host.Run(mEngine, context =>
            {
                context.Execution.NewThread(other => System.Threading.Thread.Sleep(100));
                new WaitUntilLastThread(context, 10);
                // Once the wait returns, only the calling thread is left.
                Assert.Equal(1, context.Execution.NumThreads);

                LowerValueLater(context, 100);
                new WaitIfLimitExceeded(mValue, mLimit, context, 10);
                Assert.Equal(1, mValue.GetValNumber(string.Empty, 0));

                // Resetting to 2 puts the value above its limit again, so the next wait has to
                // block.
                mValue.SetValNumber(string.Empty, 0, 2);
                LowerValueLater(context, 100);
                new WaitIfThreadLimitExceeded(mEngine, mValue, mLimit, context, 10);
                Assert.Equal(1, mValue.GetValNumber(string.Empty, 0));
            }));
        }

        [Fact]
        public void WaitEndsWhenTheExecutionTerminatesAndPassesOnConditionErrors()
        {
            PropertyObject notANumber = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_String, false, string.Empty, 0);
            Assert.Null(Host.Run(mEngine, context =>
            {
                // Terminating at 100 ms, before the value drops at 500 ms, must end the wait with
                // mValue still at 2.
                context.Execution.NewThread(other => { System.Threading.Thread.Sleep(100); other.Execution.Terminate(); });
                LowerValueLater(context, 500);
                new WaitIfLimitExceeded(mValue, mLimit, context, 10);
                Assert.Equal(2, mValue.GetValNumber(string.Empty, 0));
                Assert.True(context.Execution.GetTerminationMonitorStatus(context.Execution.InitTerminationMonitor(), context));

                // A string value makes the limit check fail, and that error must reach the caller.
                Assert.ThrowsAny<Exception>(() => new WaitIfLimitExceeded(notANumber, mLimit, context, 10));
            }));
        }
    }
}
