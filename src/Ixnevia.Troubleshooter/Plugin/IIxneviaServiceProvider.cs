namespace Ixnevia.Troubleshooter.Plugin
{
    public interface IIxneviaServiceProvider
    {
        T Resolve<T>();
    }
}
