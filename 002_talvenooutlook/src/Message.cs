/*
 * Shows a fixed, topmost dialog whose body is one of two embedded RTF prompts, picked by the
 * MessageType given to the constructor. Load streams the chosen bytes into the rich text box and
 * focuses OK, which closes the form.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace talveno.outlook
{
    public partial class Message : Form
    {
        public enum MessageType
        {
            Signature,
            Update
        }

        private MessageType _ShowMessage = MessageType.Signature;

        public Message(MessageType ShowMessage)
        {
            InitializeComponent();
            _ShowMessage = ShowMessage;
        }
        private void Message_Load(object sender, EventArgs e)
        {
            // Show the restart or update prompt.
            byte[] rtfBytes = Properties.Resources.OutlookRestartPrompt;
            // Any value other than Update, including the default Signature, keeps the restart
            // prompt.
            if (_ShowMessage == MessageType.Update)
                rtfBytes = Properties.Resources.OutlookUpdatePrompt;

            Stream rtfStream = new MemoryStream(rtfBytes);
            rtbMain.LoadFile(rtfStream, RichTextBoxStreamType.RichText);

            // Focus the button.
            btnOk.Focus();
            Activate();
        }
        private void btnOk_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
