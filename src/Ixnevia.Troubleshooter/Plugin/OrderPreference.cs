namespace Ixnevia.Troubleshooter.Plugin
{
    /// <summary>
    /// First plug-ins are tested one by one before the others, None ones together, Last ones
    /// after them. Head and Tail sort the plug-in list; every other name is an alias of None.
    /// </summary>
    public enum OrderPreference
    {
        None = 0,
        First = 1,
        Last = 2,
        Head = First,
        Tail = Last,
        NoPreference = None,
        Default = None,
        Normal = None,
        Medium = None,
        High = None,
        Machine = None,
        Dependency = None,
        Ixnevia = None,
    }
}
