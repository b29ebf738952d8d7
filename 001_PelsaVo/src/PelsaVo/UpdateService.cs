/*
 * Declares delegates without parameters that show, hide and refresh windows. It also declares
 * delegates that put text on the clipboard or clear it, and one that fills a notification window
 * from lists of login requests and register requests.
 */
using System.Windows.Forms;
using System.Collections;
using PelsaVoStructures;
using PelsaVo;
using PelsaVo.Configuration;
using PelsaVo.connectorsservice1;


namespace PelsaVo                                                        
{
    #region DelegateDefinitions

    public delegate void GetTextToClipBoard(string text);
    public delegate void ClearWndClipBoard();

    public delegate void ShowWindow();
    public delegate void HideWindow();
    public delegate void UpdateIDInterface();
    public delegate void UpdateIDStatus();
    public delegate void UpdateAvail();
    public delegate void FillOutNotifyWindowServiceList(ArrayList _LoginRequests, ArrayList _RegisterRequests);


    #endregion

}
