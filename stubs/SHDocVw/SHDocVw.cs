// Stand-in for Internet Explorer's SHDocVw library (a host program that cannot run here), with
// only what the toolband calls: the page's address, its input fields and the events of a loaded
// page and of a submitted form. A WebBrowser shows a page as its input fields, each a text box the
// user types into, and a Submit button.
using System.Windows.Forms;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);

    public class HTMLInputElement
    {
        public readonly string name;
        public readonly string type;
        internal readonly TextBox box = new TextBox();

        public HTMLInputElement(string name, string type)
        {
            this.name = name;
            this.type = type;
            box.UseSystemPasswordChar = type == "password";
        }

        public string value
        {
            get { return box.Text; }
            set { box.Text = value; }
        }
    }

    public class HTMLDocument
    {
        public HTMLInputElement[] inputs = new HTMLInputElement[0];
        /// <summary>
        /// The field the user was in last.
        /// </summary>
        public HTMLInputElement activeElement;
    }

    public class WebBrowser : FlowLayoutPanel
    {
        public string LocationURL = "";
        public HTMLDocument Document = new HTMLDocument();
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

        public WebBrowser()
        {
            FlowDirection = FlowDirection.TopDown;
        }

        /// <summary>
        /// Loads the page of that address with those input fields.
        /// </summary>
        public void Navigate(string URL, params HTMLInputElement[] inputs)
        {
            Controls.Clear();
            LocationURL = URL;
            HTMLDocument page = new HTMLDocument();
            page.inputs = inputs;
            foreach (HTMLInputElement input in inputs)
            {
                HTMLInputElement field = input;
                field.box.Enter += delegate { page.activeElement = field; };
                Controls.Add(new Label { Text = field.name, AutoSize = true });
                Controls.Add(field.box);
            }
            if (inputs.Length > 0)
            {
                Button submit = new Button { Text = "Submit" };
                submit.Click += delegate { Submit(); };
                Controls.Add(submit);
            }
            Document = page;
            object url = URL;
            if (DocumentComplete != null) DocumentComplete(this, ref url);
        }

        /// <summary>
        /// Posts the page's form to its own address; the answer is a page without fields.
        /// </summary>
        public void Submit()
        {
            object url = LocationURL, flags = 0, frame = null, data = null, headers = null;
            bool cancel = false;
            if (BeforeNavigate2 != null) BeforeNavigate2(this, ref url, ref flags, ref frame, ref data, ref headers, ref cancel);
            if (!cancel) Navigate(LocationURL);
        }
    }
}
