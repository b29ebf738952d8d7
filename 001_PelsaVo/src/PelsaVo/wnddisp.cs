using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PelsaVo
{
/// <summary>
/// A button that passes its own window handle to DemoDLL.dll and takes notify messages, so the
/// native side can post to it.
/// </summary>
public class wnddisp : Button
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.Container components;

	[DllImport("DemoDLL.dll", EntryPoint="GetParentWindowDLL")]
	public static extern bool GetParentWindowDLL (IntPtr hwnd);

	[DllImport("DemoDLL.dll", EntryPoint="StartProcesing")]
	public static extern bool StartProcesing ();

	[DllImport("DemoDLL.dll", EntryPoint="StopProcesing")]
	public static extern bool StopProcesing ();

	[DllImport("DemoDLL.dll", EntryPoint="GetWindowTextDLL")]
	public static extern string GetWindowTextDLL ();

	public wnddisp()
	{
		// This call is required by the Windows.Forms Designer.
		InitializeComponent();

		// Without this style, OnNotifyMessage is never called.
		this.SetStyle (ControlStyles.EnableNotifyMessage, true);
	}

	public void StartWndProcessing()
	{
		// The handle has to be registered before processing starts. Reading Handle creates the
		// window if it does not exist yet.
		GetParentWindowDLL(this.Handle);
        StartProcesing();
	}

    public void StopWndProcessing()
    {
        StopProcesing();
    }


	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if (components != null) 
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}


    // Next step is to respond to the event if you have added the SetStyle in the constructor
    protected override void OnNotifyMessage (Message m)
    {
        const int WM_USER = 0x0400;
        // Only the message WM_USER + 1000, that is 0x0400 + 1000 = 2024, is singled out.
        if (m.Msg == WM_USER + 1000)
        { // WM_USER+1000
        }

        base.OnNotifyMessage (m);
    }

	#region Component Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
	}
	#endregion
}

}
