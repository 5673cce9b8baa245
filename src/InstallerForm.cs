using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RendaNia
{
    internal sealed class InstallerForm : Form
    {
        private readonly CheckBox remoteDesktopCheckBox;
        private readonly Label progressLabel;
        private readonly Button installButton;

        public InstallerForm()
        {
            Text = "Instalar JalmeVia";
            ClientSize = new Size(440, 150);

            remoteDesktopCheckBox = new CheckBox
            {
                Text = "Permitir el escritorio remoto desde la red privada",
                Location = new Point(20, 20),
                AutoSize = true,
                Checked = InstallerOperations.WasRemoteDesktopRequested(),
                Enabled = InstallerOperations.SupportsRemoteDesktopHost()
            };
            progressLabel = new Label { Location = new Point(20, 60), Size = new Size(400, 30) };
            installButton = new Button { Text = "Instalar", Location = new Point(320, 105), Size = new Size(100, 30) };
            installButton.Click += OnInstallClick;
            Controls.AddRange(new Control[] { remoteDesktopCheckBox, progressLabel, installButton });
        }

        private async void OnInstallClick(object sender, EventArgs e)
        {
            installButton.Enabled = false;
            var enableRdp = remoteDesktopCheckBox.Checked;
            var progress = new Progress<string>(message => progressLabel.Text = message);
            try
            {
                await Task.Run(() =>
                {
                    InstallerOperations.Install(enableRdp, progress);
                    InstallerOperations.RemoveTailscale();
                });
                InstallerOperations.LaunchApplication();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "JalmeVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                installButton.Enabled = true;
            }
        }
    }
}
