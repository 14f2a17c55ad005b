using System;

namespace Ixnevia.Troubleshooter.Plugin.Event
{
    public class TestCompletedEventArgs : EventArgs
    {
        public TestCompletedEventArgs(TestResult testResult)
        {
            TestResult = testResult;
        }

        public TestResult TestResult { get; }
    }
}
