namespace Ixnevia.Troubleshooter.Plugin
{
    public enum Category
    {
        Ixnevia,
        Game,
    }
}
