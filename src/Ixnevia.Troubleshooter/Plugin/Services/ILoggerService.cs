namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface ILoggerService
    {
        void Initialize();

        void Log(string message, string type);

        void Error(string message);

        void Info(string message);

        void Warn(string message);
    }
}
