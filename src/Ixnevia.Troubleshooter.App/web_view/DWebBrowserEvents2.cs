/*
 * Declares the WebBrowser control's COM dispatch event interface with only its NavigateError event
 * (DISPID 271). The by-reference cancel flag lets the handler stop the default error handling.
 */
using System.Runtime.InteropServices;

namespace Ixnevia.Troubleshooter.App.web_view
{
    [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FHidden)]
    public interface DWebBrowserEvents2
    {
        [DispId(271)]
        void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object URL, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);
    }
}
