/*
 * Task-pane control that lists the banners available for one mail item and rewrites the item's
 * HTML body when the user picks one. GetBanners, or the Refresh button, takes the sender address
 * from GetAccounts and a recipient tag from EmailTagging, fetches the user's banners and builds
 * one clickable panel per banner. Each panel, its picture and its radio button are named with a
 * pnl, pb or rdo prefix before the same banner id, so any click strips its prefix to recover the
 * id. ChangeBanner then swaps the banner image and link in the body, using the Banner record kept
 * from the last fetch.
 */
using HtmlAgilityPack;
using Microsoft.Office.Interop.Outlook;
using Talveno.Controller.Object;
using Talveno.Controller.Outlook;
using static Talveno.Controller.Shared.Action;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace talveno.outlook
{
    public partial class ucBanners : UserControl
    {
        /// <summary>
        /// Image URL of the banner in the body. An empty string shows the no-banner message, any
        /// option whose image URL contains this value starts checked, and ChangeBanner sets it to
        /// the chosen image.
        /// </summary>
        public string SelectedBanner { get; set; }
        /// <summary>
        /// Set by GetBanners; every click handler reads and rewrites its HTMLBody.
        /// </summary>
        private MailItem mailItem { get; set; }
        /// <summary>
        /// Result of the last fetch. Every view rebuild sets it to null first, so ChangeBanner has
        /// data only while a list built by SetControls is showing.
        /// </summary>
        private UserBanner Banner { get; set; }
        public ucBanners()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The id comes from the control name, so "rdo42" gives "42".
        /// </summary>
        private void RdoBanner_Click(object sender, EventArgs e)
        {
            try
            {
                // Each radio button sits in its own panel, so WinForms does not make them
                // exclusive. All of them are cleared before the clicked one is checked.
                DeselectRdo();
                RadioButton rdo = (RadioButton)sender;
                rdo.Checked = true;

                string html = ChangeBanner(mailItem.HTMLBody, rdo.Name.Replace("rdo", ""));

                // Writing HTMLBody puts the changed banner straight into the open item.
                mailItem.HTMLBody = html;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90010, ex);
            }
        }
        private void ImgBanner_Click(object sender, EventArgs e)
        {
            try
            {
                DeselectRdo();
                PictureBox pb = (PictureBox)sender;
                // Find searches nested controls because the radio button lives inside the banner's
                // panel; "pb42" maps to "rdo42".
                RadioButton rdo = (RadioButton)pnlBanners.Controls.Find(pb.Name.Replace("pb", "rdo"), true).FirstOrDefault();

                rdo.Checked = true;

                string html = ChangeBanner(mailItem.HTMLBody, pb.Name.Replace("pb", ""));

                mailItem.HTMLBody = html;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90012, ex);
            }
        }

        /// <summary>
        /// Handles a click on a panel's empty area the same way, with "pnl42" giving both "rdo42"
        /// and the id "42".
        /// </summary>
        private void PnlDetail_Click(object sender, EventArgs e)
        {
            try
            {
                DeselectRdo();
                Panel pnlDetail = (Panel)sender;
                RadioButton rdo = (RadioButton)pnlBanners.Controls.Find(pnlDetail.Name.Replace("pnl", "rdo"), true).FirstOrDefault();

                rdo.Checked = true;

                string html = ChangeBanner(mailItem.HTMLBody, pnlDetail.Name.Replace("pnl", ""));

                mailItem.HTMLBody = html;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90014, ex);
            }
        }
        /// <summary>
        /// Reads the banner from the body again, so a signature change made after the pane opened
        /// is picked up, then rebuilds either the list or the no-banner message.
        /// </summary>
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                string Addresses = GetAccounts();
               SelectedBanner = Talveno.Controller.Shared.Action.Talveno.GetCurrentBanner(mailItem.HTMLBody);
                this.Cursor = Cursors.WaitCursor;
                pnlBanners.Visible = false;


                if (SelectedBanner != "")
                {
                    SetControls(Addresses, GetRecipient());
                }
                else
                {
                    ShowNoBanner();
                }

            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90013, ex);
            }
            finally
            {
                // Shown again and the cursor restored also when building the list fails.
                pnlBanners.Visible = true;
                this.Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// An empty tag makes SetControls fetch banners without a recipient filter.
        /// </summary>
        private string GetRecipient()
        {
            return Talveno.Controller.Shared.Action.Talveno.EmailTagging(mailItem,
                Globals.TalvenoAddIn.Application.Session.CurrentUser.Name);
        }
        /// <summary>
        /// Called by the ribbon after SelectedBanner is set. mailItem has to be assigned before
        /// SetControls, because GetRecipient reads it. Any exception is logged and leaves the pane
        /// as far as it was built.
        /// </summary>
        internal void GetBanners(MailItem mi)
        {
            try
            {
                string Addresses = GetAccounts();
                mailItem = mi;
                if (SelectedBanner != "")
                {
                    SetControls(Addresses, GetRecipient());
                }
                else
                {
                    ShowNoBanner();
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90011, ex);
            }

        }
        /// <summary>
        /// Rebuilds the list from nothing: the Refresh button, an option count, the selected
        /// campaign's panel when present, then one panel per other option. Each panel is followed
        /// by a separator, and a closing label ends the list. A null fetch shows the not-connected
        /// message instead.
        /// </summary>
        private void SetControls(string Email, string Recipient)
        {

            //clear first...
            pnlBanners.Controls.Clear();
            Banner = null;
            pnlBanners.WrapContents = false;
            bool blnRecipient= false;
            // Recipient filtering is on only for a non-empty tag.
            if (!string.IsNullOrEmpty(Recipient))
            {
            blnRecipient = true;
            }
            Banners b = new Banners();
            Banner = b.GetUserBanners(Email, blnRecipient, Recipient);
            if (Banner != null) //good data
            {
                this.Anchor = AnchorStyles.None;
                Font fH1 = new Font("Microsoft Sans Serif", 10.0f, FontStyle.Bold);
                Padding p = new Padding(6, 6, 6, 6);
                bool selected = false;

                // Example: three other options and a selected campaign give "4 options"; without
                // campaign data the label reads "3 options".
                int iItems = Banner.other_options.data.Count();

                //refresh button
                AddRefreshButton();

                if (Banner.selected_campaign.data != null)
                {
                    iItems = iItems + 1;
                } 

                AddLabel(iItems.ToString() + " options", fH1, p, Color.Black);

                if (Banner.selected_campaign.data != null)
                {
                    Attributes attr = Banner.selected_campaign.data.attributes;

                    // Matching is by substring, so SelectedBanner need only appear somewhere
                    // inside the image URL.
                    if (SelectedBanner != "" &&
                        attr.image.Contains(SelectedBanner))
                    {
                        selected = true;
                    }

                    FlowLayoutPanel pnlDetail = new FlowLayoutPanel();
                    // This id ties the panel to the picture and radio button that AddImage and
                    // AddRadioButton name with the same id.
                    pnlDetail.Name = "pnl" + Banner.selected_campaign.data.id;
                    pnlDetail.FlowDirection = FlowDirection.TopDown;
                    pnlDetail.Cursor = Cursors.Hand;

                    pnlDetail.Click += new EventHandler(PnlDetail_Click);

                    // Height and width arrive as strings. A non-numeric one throws here, and the
                    // caller logs it with the list only partly built.
                    AddImage(pnlDetail, Banner.selected_campaign.data.id, attr.image,
                        int.Parse(attr.image_height), int.Parse(attr.image_width), p);
                    AddRadioButton(pnlDetail, Banner.selected_campaign.data.id, Banner.selected_campaign.data.attributes.name, fH1, p, selected);

                    pnlDetail.AutoSize = true;
                    pnlBanners.Controls.Add(pnlDetail);
                    AddSeparator(p);
                }


                foreach (var item in Banner.other_options.data)
                {
                    // Reset for each option so an earlier match does not carry over.
                    if (SelectedBanner != "" && item.attributes.image.Contains(SelectedBanner))
                    {
                        selected = true;
                    }
                    else
                    {
                        selected = false;
                    }

                    FlowLayoutPanel pnlDetail = new FlowLayoutPanel();
                    pnlDetail.Name = "pnl" + item.id;
                    pnlDetail.FlowDirection = FlowDirection.TopDown;
                    pnlDetail.Cursor = Cursors.Hand;

                    pnlDetail.Click += new EventHandler(PnlDetail_Click);

                    AddImage(pnlDetail, item.id, item.attributes.image, int.Parse(item.attributes.image_height),
                        int.Parse(item.attributes.image_width), p);
                    AddRadioButton(pnlDetail, item.id, item.attributes.name, fH1, p, selected);

                    pnlDetail.AutoSize = true;
                    pnlBanners.Controls.Add(pnlDetail);
                    AddSeparator(p);
                }

                // Always the last entry of a built list.
                AddLabel("No other banners to choose from", fH1, p, Color.LightGray);
            }
            else
            {
                ShowNotConnected();
            }
        }

        /// <summary>
        /// Shown when the banner fetch returns null. A Refresh button is added under the message so
        /// the fetch can be retried.
        /// </summary>
        private void ShowNotConnected()
        {
            //clear first...
            pnlBanners.Controls.Clear();
            Banner = null;

            pnlBanners.WrapContents = true;

            Font f = new Font("Microsoft Sans Serif", 10.0f, FontStyle.Regular);
            Padding p = new Padding(6, 6, 6, 6);

            string txt = "Unable to load alternate banners." +
                Environment.NewLine + Environment.NewLine +
                "Please ensure you're connected to the internet and that " +
                Environment.NewLine + "Outlook is not running in Offline Mode.";

            AddLabel(txt, f, p, Color.Black);
            AddRefreshButton();
        }

        /// <summary>
        /// Shown when the body holds no banner. Refresh reads the body again and builds the list
        /// once a banner is found there.
        /// </summary>
        private void ShowNoBanner()
        {
            //clear first...
            pnlBanners.Controls.Clear();
            Banner = null;

            pnlBanners.WrapContents = true;

            Font f = new Font("Microsoft Sans Serif", 10.0f, FontStyle.Regular);
            Padding p = new Padding(6, 6, 6, 6);

            string txt = "There’s no Talveno Banner to change in this email." +
                Environment.NewLine + Environment.NewLine +
                "Please select an email signature which includes " +
                Environment.NewLine + "a Talveno Banner to change it.";

            AddLabel(txt, f, p, Color.Black);
            AddRefreshButton();

        }

        /// <summary>
        /// Finds the chosen banner's attributes, then edits the first image and the first link that
        /// IsTalvenoLink accepts, and returns the whole reserialized document.
        /// </summary>
        private string ChangeBanner(string html, string BannerID)
        {
            string URL = "";
            string AltText = "";
            string ImgHeight = "";
            string ImgWidth = "";

            //now - either the main or another one...
            Datum oBanner = Banner.other_options.data.Where(o => o.id == BannerID).FirstOrDefault();

            // Any id not among the other options is taken as the selected campaign. Example: if
            // "42" is not found in other_options, the image, link, alt text and size come from
            // selected_campaign.
            if (oBanner == null)
            {
                Attributes attr = Banner.selected_campaign.data.attributes;
                // Updated so the pane's current banner follows what is written into the body.
                SelectedBanner = attr.image;
                URL = attr.clickthrough;
                AltText = attr.alt_text;
                ImgHeight = attr.image_height;
                ImgWidth = attr.image_width;
            }
            else
            {
                SelectedBanner = oBanner.attributes.image;
                URL = oBanner.attributes.clickthrough;
                AltText = oBanner.attributes.alt_text;
                ImgHeight = oBanner.attributes.image_height;
                ImgWidth = oBanner.attributes.image_width;
            }

            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();

            string imgsrc = "";
            string outputHtml = "";
            doc.LoadHtml(html);

            foreach (HtmlNode node in doc.DocumentNode.Descendants("img").ToList())
            {
                imgsrc = node.GetAttributeValue("src", "");

                // Only the first image that IsTalvenoLink accepts is changed; any later banner
                // images are left as they are.
                if (Talveno.Controller.Shared.Action.Talveno.IsTalvenoLink(imgsrc))
                {
                    node.SetAttributeValue("src", SelectedBanner);
                    node.SetAttributeValue("height", ImgHeight);
                    node.SetAttributeValue("width", ImgWidth);
                    node.SetAttributeValue("alt", AltText);
                    break;
                }
            }


            // Only the first matching link gets the clickthrough URL, the same rule as the image
            // loop above.
            foreach (HtmlNode node in doc.DocumentNode.Descendants("a").ToList())
            {
                imgsrc = node.GetAttributeValue("href", "");
                if (Talveno.Controller.Shared.Action.Talveno.IsTalvenoLink(imgsrc))
                {
                    node.SetAttributeValue("href", URL);
                    break;
                }
            }

            // Returned even when nothing matched, so the body is still replaced by the parsed
            // copy.
            outputHtml = doc.DocumentNode.OuterHtml;

            return outputHtml;
        }

        private void AddLabel(string value, Font font, Padding pad, Color color)
        {
            Label l = new Label();
            l.Font = font;
            l.Text = value;
            l.Margin = pad;
            l.AutoSize = true;
            l.ForeColor = color;
            pnlBanners.Controls.Add(l);
        }
        private void AddImage(Panel pnlDetail, string ID, string ImageURL, int height, int width, Padding pad)
        {
            PictureBox pb = new PictureBox();
            pb.Name = "pb" + ID;
            pb.WaitOnLoad = false;
            pb.InitialImage = Properties.Resources.s_logo_circle_green;
            pb.ImageLocation = ImageURL;
            // The box takes the banner's stated size, and StretchImage scales the download to fit
            // it.
            pb.Height = height;
            pb.Width = width;
            pb.Margin = pad;
            pb.SizeMode = PictureBoxSizeMode.StretchImage;
            pb.Cursor = Cursors.Hand;

            pb.Click += new EventHandler(ImgBanner_Click);

            pnlDetail.Controls.Add(pb);
            // With WaitOnLoad off, the image at ImageLocation loads asynchronously, so the logo
            // shows until the banner arrives and the pane is not held up. A second LoadAsync call
            // throws where the ImageLocation setter has already started that load (Mono).
        }
        /// <summary>
        /// Radio button for one banner, named "rdo" plus the id that the click handlers strip back
        /// off.
        /// </summary>
        private void AddRadioButton(Panel pnlDetail, string ID, string Name, Font font, Padding pad, bool select = false)
        {
            RadioButton rdo = new RadioButton();
            rdo.TextAlign = ContentAlignment.MiddleRight;
            rdo.Text = "  " + Name;
            rdo.Name = "rdo" + ID;
            rdo.Font = font;
            rdo.Margin = pad;
            rdo.AutoSize = true;
            // Checked is set before Click is attached, and setting Checked does not raise Click,
            // so a preselected option does not rewrite the body.
            rdo.Checked = select;

            rdo.Click += new EventHandler(RdoBanner_Click);

            pnlDetail.Controls.Add(rdo);

        }
        private void AddSeparator(Padding pad)
        {
            Label lbl = new Label();
            lbl.AutoSize = false;
            lbl.Height = 2;
            lbl.BorderStyle = BorderStyle.Fixed3D;
            lbl.Margin = pad;
            lbl.Width = 400;
            lbl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            pnlBanners.Controls.Add(lbl);
        }
        /// <summary>
        /// Every view gets one. Its click rereads the body and rebuilds the pane.
        /// </summary>
        private void AddRefreshButton()
        {
            Button btn = new Button();
            btn.Text = "Refresh";
            btn.Name = "btnRefresh";
            btn.Click += new System.EventHandler(BtnRefresh_Click);
            pnlBanners.Controls.Add(btn);
        }
        /// <summary>
        /// Looks one level into each FlowLayoutPanel, which is where AddRadioButton puts every
        /// radio button.
        /// </summary>
        private void DeselectRdo()
        {
            try
            {
                // Loop through each banner panel and its child controls
                foreach (Control ctrl in pnlBanners.Controls)
                {
                    if (ctrl is FlowLayoutPanel)
                    {
                        foreach (Control childControl in ctrl.Controls)
                        {
                            // Uncheck each radio button
                            if (childControl is RadioButton)
                            {
                                ((RadioButton)childControl).Checked = false;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90015, ex);
            }

        }
        /// <summary>
        /// Returns the address of the first account that yields a non-blank one, or an empty string
        /// when none does or Outlook throws.
        /// </summary>
        private string GetAccounts()
        {
            //LOGIC - if multiple accounts loop until found
            string Address = "";
            try
            {
                Microsoft.Office.Interop.Outlook.Accounts objDisplayAccounts = Globals.TalvenoAddIn.Application.Session.Accounts;
                string strDisplay = "";
                string ExchangeAddress = "";

                foreach (Account account in objDisplayAccounts)
                {
                    // When both values are present, the SMTP address is used directly. Otherwise,
                    // Exchange entries give the primary SMTP address and other entries give the
                    // current user's address.
                    if (account.DisplayName != null && account.SmtpAddress != null)
                    {
                        strDisplay = account.DisplayName + "|" + account.SmtpAddress;
                    }
                    else
                    {
                        if (account.CurrentUser.AddressEntry.Type == "EX")
                        {
                            ExchangeAddress = account.CurrentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress;
                            strDisplay = account.DisplayName + "|" + ExchangeAddress;
                        }
                        else
                        {
                            strDisplay = account.DisplayName + "|" + account.CurrentUser.Address.ToString();
                        }

                    }


                    if (strDisplay.Split('|').Count() > 1)
                    {
                        Address = strDisplay.Split('|')[1];

                        // Example: display name "Work" with an empty SMTP address gives "Work|".
                        // The address part is blank, so "Work" is used and the loop stops.
                        if (Address.Trim().Length == 0)
                        {
                            Address = strDisplay.Split('|')[0];
                        }
                        if (Address.Trim().Length > 0)
                        {
                            break;
                        }
                    }
                }
                objDisplayAccounts = null;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 20010, ex);
            }

            return Address;
        }
    }
}
