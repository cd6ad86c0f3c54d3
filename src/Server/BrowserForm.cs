/*
 * Runs a sign-in window around a WebBrowser and waits for a page at the return URL to finish
 * loading. When it does, the window passes the text of the page's first PRE element to the
 * supplied callback, then shows a wait label and animation. On a background task it then sends the
 * hidden browser to the sign-out URL, waits three seconds, clears WinINet state and closes the
 * form. The cookiesCleared flag stops that clear-and-close step from running twice.
 */
namespace ElleLix.HistClient.Database.Server
{
   using System;
   using System.Drawing;
   using System.Runtime.InteropServices;
   using System.Threading;
   using System.Windows.Forms;
   using ElleLix.HistClient.Database.Properties;

   public class BrowserForm : Form
   {
      private readonly Action<string> action;
      private readonly string returnUrl;
      private readonly string signoutUrl;
      private readonly string signoutCompleteUrl;
      private System.ComponentModel.IContainer components;
      private bool cookiesCleared;
      private bool inSignoutMode;

      public BrowserForm(string returnUrl, string signoutUrl, string signoutCompleteUrl, Action<string> action)
      {
         this.InitializeComponent();
         this.returnUrl = returnUrl;
         this.signoutUrl = signoutUrl;
         this.signoutCompleteUrl = signoutCompleteUrl;
         this.action = action;
      }

      [DllImport("wininet.dll", SetLastError = true)]
      private static extern bool InternetSetOption(
         IntPtr handleInternet,
         int options,
         IntPtr buffer,
         int bufferLength);

      public WebBrowser Browser { get; private set; }

      public string Token { get; private set; }

      public string HttpHeader { get; set; }

      private Label Label { get; set; }

      public string Title
      {
         get
         {
            return this.Text;
         }

         set
         {
            this.Text = "Sign In for: " + value;
         }
      }

      private PictureBox PictureBox { get; set; }

      private void ClearCookies()
      {
         InternetSetOption(IntPtr.Zero, 42, IntPtr.Zero, 0);
         // Once set, this flag makes ClearCookiesAndClose return early, so a second caller cannot
         // clear state or close the form again.
         this.cookiesCleared = true;
      }

      private void SignoutThread(WebBrowser w)
      {
         try
         {
            this.inSignoutMode = true;
            // This runs on a pool thread, so browser changes are marshalled to the UI thread
            // through Invoke.
            w.Invoke((MethodInvoker)(() =>
            {
               w.ScriptErrorsSuppressed = true;
               w.Hide();
               w.Navigate(this.signoutUrl, "", null, this.HttpHeader);
            }));

            // The sign-out page load is not awaited; the form closes after this fixed delay
            // whether or not the page has loaded.
            Thread.Sleep(TimeSpan.FromSeconds(3));

            this.ClearCookiesAndClose(w);
         }
         catch (Exception ex)
         {
            ElleLix.Diagnostics.Logger.LogWarning("BrowserForm sign-out: " + ex.ToString());
            // The form still closes on failure, so the window is not left open after the callback
            // has run.
            this.ClearCookiesAndClose(w);
         }
      }

      private void ClearCookiesAndClose(WebBrowser w)
      {
         if (this.cookiesCleared)
         {
            return;
         }

         this.ClearCookies();
         // The form is reached through the browser's Parent, and Invoke runs the Close on the UI
         // thread.
         w.Invoke((MethodInvoker)(() => ((BrowserForm)w.Parent).Close()));
      }

      private void WebBrowserDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
      {
         // Only an exact, case-insensitive match of the full URL counts; other pages, including
         // the sign-out page, are ignored here.
         if (this.returnUrl.Equals(e.Url.ToString(), StringComparison.OrdinalIgnoreCase))
         {
            HtmlDocument doc = this.Browser.Document;
            if (doc == null)
            {
               return;
            }
            Label.Show();
            PictureBox.Image = Resources.Animation;
            PictureBox.BringToFront();

            this.action(doc.GetElementsByTagName("PRE")[0].InnerText);

            // The text is cleared after the callback gets it, so the value no longer shows in the
            // page.
            doc.GetElementsByTagName("PRE")[0].InnerText = String.Empty;
            var w = sender as WebBrowser;
            if (w != null)
            {
               // Sign-out runs on a task because its three-second sleep would otherwise freeze the
               // UI thread.
               System.Threading.Tasks.Task.Factory.StartNew(() =>
               {
                  this.SignoutThread(w);
               });
            }
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (this.components != null))
         {
            this.components.Dispose();
         }

         base.Dispose(disposing);
      }

      // Windows Form Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.Browser = new System.Windows.Forms.WebBrowser();
         this.SuspendLayout();
         this.Browser.Dock = System.Windows.Forms.DockStyle.Fill;
         this.Browser.Location = new System.Drawing.Point(0, 0);
         this.Browser.MinimumSize = new System.Drawing.Size(20, 20);
         this.Browser.Name = "Browser";
         this.Browser.Size = new System.Drawing.Size(801, 600);
         this.Browser.TabIndex = 0;
         this.Browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WebBrowserDocumentCompleted);
         this.Label = new System.Windows.Forms.Label();
         this.Label.BorderStyle = System.Windows.Forms.BorderStyle.None;
         this.Label.Text = "Signing in, please wait .....";
         this.Label.Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold);
         this.Label.Size = new System.Drawing.Size(this.Label.PreferredWidth, this.Label.PreferredHeight);

         this.Label.Location = new System.Drawing.Point(100, 150);
         this.Label.Dock = System.Windows.Forms.DockStyle.Fill;
         this.Label.TextAlign = ContentAlignment.MiddleCenter;
         this.Label.AutoSize = false;
         this.Label.Hide();

         PictureBox = new PictureBox();
         PictureBox.MinimumSize = new System.Drawing.Size(50,50);
         PictureBox.Size = new System.Drawing.Size(75, 75);
         PictureBox.Location = new System.Drawing.Point(350, 150);

         ((System.ComponentModel.ISupportInitialize)(this.PictureBox)).BeginInit();
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(801, 600);
         this.Controls.Add(this.Browser);
         this.Controls.Add(this.Label);
         this.Controls.Add(this.PictureBox);
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "BrowserForm";
         this.ShowIcon = false;
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
         this.Text = "Sign In";
         this.ResumeLayout(false);

      }
   }
}
