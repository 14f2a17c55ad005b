namespace Ixnevia.Troubleshooter.Plugin
{
    public class TestResult
    {
        public TestResult(bool success)
            : this(success, null)
        {
        }

        public TestResult(bool success, string details)
        {
            Success = success;
            Details = details;
        }

        public bool Success { get; }

        public string Details { get; }
    }
}
