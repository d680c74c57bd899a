/*
 * Drives a three-page Windows Forms wizard over the shared WizardLayout state: page 0 greets, page
 * 1 edits the install directory, and page 2 reports the outcome. The text box starts from
 * WizardLayout.properties and writes back to it. The rules and the install step it then runs are
 * the same ones the silent path uses.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace WizardEngine
{
    // The interactive wizard: welcome, install directory, finish.
    public class WizardForm : Form
    {
        public readonly Label Message = new Label();
        public readonly TextBox DirectoryBox = new TextBox();
        /// <summary>
        /// These are public so code outside the form, such as the tests, can press the buttons and
        /// read the page.
        /// </summary>
        public readonly Button Back = new Button(), Next = new Button(), Cancel = new Button();

        readonly bool developerMode;
        readonly String logPath;
        /// <summary>
        /// The current page, from 0 to 2; it also indexes the labels of the Next button.
        /// </summary>
        int page;

        public WizardForm(bool developerMode, String logPath)
        {
            this.developerMode = developerMode;
            this.logPath = logPath;
            WizardLayout.NewForm(this, WizardLayout.productName, 440, 200);
            WizardLayout.Place(this, Message, null, 12, 12, 416, 100);
            WizardLayout.Place(this, DirectoryBox, WizardLayout.properties["InstallDirectory"], 12, 120, 416, 20);
            WizardLayout.Place(this, Back, WizardLayout.Translate("Back"), 191, 163, 75, 25).Click +=
                (sender, e) => ShowPage(0, WizardLayout.Translate("Welcome"));
            WizardLayout.Place(this, Next, null, 272, 163, 75, 25).Click += NextClick;
            WizardLayout.Place(this, Cancel, WizardLayout.Translate("Cancel"), 353, 163, 75, 25).Click +=
                (sender, e) => Close();
            ShowPage(0, WizardLayout.Translate("Welcome"));
        }

        void ShowPage(int page, String text)
        {
            this.page = page;
            Message.Text = text;
            // Only page 1 shows the directory box and Back, and Back always returns to page 0.
            DirectoryBox.Visible = Back.Visible = page == 1;
            Cancel.Visible = page < 2;
            Next.Text = WizardLayout.Translate(new String[] { "Next", "Install", "Finish" }[page]);
        }

        void NextClick(Object sender, EventArgs e)
        {
            if (page == 0)
            {
                ShowPage(1, WizardLayout.Translate("Directory"));
                return;
            }
            if (page == 2)
            {
                Close();
                return;
            }

            // a broken rule keeps the page, with its reason
            WizardLayout.properties["InstallDirectory"] = DirectoryBox.Text;
            // The typed text is stored before the check, so an invalid directory stays in
            // properties until the user corrects it.
            try
            {
                WizardLayout.CheckProperties(WizardLayout.properties);
            }
            catch (Exception ex)
            {
                ShowPage(1, WizardLayout.Translate("Directory") + "\n" + ex.Message);
                return;
            }

            try
            {
                // Install runs the extractor through MethodInfo.Invoke, so its failures arrive
                // wrapped in TargetInvocationException. Walking InnerException below also shows
                // the wrapped message, for example two lines for an I/O error.
                WizardLayout.Install();
                ShowPage(2, String.Format(WizardLayout.Translate("Installed"), DirectoryBox.Text));
            }
            catch (Exception ex)
            {
                WizardLayout.log(ex.ToString());
                StringBuilder error = new StringBuilder();
                // Developer mode shows the full exception text with stack traces; the log gets it
                // in either mode.
                if (developerMode)
                    error.AppendLine(ex.ToString());
                else
                    for (Exception inner = ex; inner != null; inner = inner.InnerException)
                        error.AppendLine(inner.Message);
                ShowPage(2, String.Format(WizardLayout.Translate("Failed"), error, logPath));
            }
        }
    }
}
