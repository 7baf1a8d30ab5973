/*
 * A small settings editor. For each of five keys it shows a label and a text box holding the value
 * from XmlConfigurationManager.AppSettings; the password is decrypted by SimplerAES.TryDecrypt
 * before it is displayed. Save walks the text boxes and writes each value back under the box's
 * Name, encrypting the password again. It then saves the file and closes. Cancel closes without
 * writing anything.
 */
using System.Linq;
using System.Windows.Forms;

namespace PresenceService
{
    /// <summary>
    /// Settings window opened by "--config": the settings read at sign-in, with the password
    /// masked on screen and saved encrypted.
    /// </summary>
    public class ConfigForm : Form
    {
        private const string PasswordKey = "presenceUserPW";

        /// <summary>
        /// The order here is the row order on screen: each key adds a label and then a box, which
        /// the two-column layout places side by side.
        /// </summary>
        private static readonly string[] Keys = { "presenceUserSip", "LyncServerUrl", "presenceUserName", PasswordKey, "presenceUserDomain" };

        private readonly TableLayoutPanel _layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };

        public ConfigForm()
        {
            Text = "Presence Service Settings";
            ClientSize = new System.Drawing.Size(480, 220);
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var key in Keys)
            {
                var value = XmlConfigurationManager.AppSettings[key];
                _layout.Controls.Add(new Label { Text = key, AutoSize = true, Anchor = AnchorStyles.Left });
                // The box's Name is the settings key that Save writes back to, so renaming a box
                // changes which setting is saved.
                _layout.Controls.Add(new TextBox
                {
                    Name = key,
                    Dock = DockStyle.Fill,
                    UseSystemPasswordChar = key == PasswordKey,
                    Text = key == PasswordKey ? new SimplerAES().TryDecrypt(value) : value
                });
            }

            var save = new Button { Text = "Save" };
            save.Click += (sender, args) => Save();
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (sender, args) => Close();
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancel, save });
            _layout.Controls.Add(buttons);
            // Spanning both columns keeps the button row on a line of its own below the last key.
            _layout.SetColumnSpan(buttons, 2);
            Controls.Add(_layout);
            // Enter triggers Save and Escape triggers Cancel from any box.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Puts the values back into the settings, the password encrypted, writes the file and
        /// closes.
        /// </summary>
        private void Save()
        {
            foreach (var box in _layout.Controls.OfType<TextBox>())
            {
                XmlConfigurationManager.AppSettings[box.Name] = box.Name == PasswordKey ? new SimplerAES().Encrypt(box.Text) : box.Text;
            }
            XmlConfigurationManager.Save();
            Close();
        }
    }
}
