namespace Ralvavan.Windows.Forms
{
    //
    // Event Delegates
    //

	public delegate void PropertySpecEventHandler(object sender, PropertySpecEventArgs e);
}
