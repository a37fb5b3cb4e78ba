using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using VellaNex;

namespace MuLauncher
{
    /// <summary>
    /// The launcher window: finds the client, sends pending crash reports,
    /// brings the client files up to date and starts the game on "Jogar".
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        private readonly LauncherConfig _config;
        private readonly Label _status = new Label { Location = new Point(12, 12), Size = new Size(416, 20), Text = "Procurando o jogo..." };
        private readonly ProgressBar _progress = new ProgressBar { Location = new Point(12, 40), Size = new Size(416, 20), Minimum = 0, Maximum = 100 };
        private readonly Button _play = new Button { Location = new Point(328, 72), Size = new Size(100, 30), Text = "Jogar", Enabled = false };
        private string _clientDir;

        public LauncherForm(LauncherConfig config)
        {
            _config = config;
            Text = "MuLauncher";
            ClientSize = new Size(440, 114);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { _status, _progress, _play });

            // Running on Shown lets the window paint before the lookup and the update start.
            Shown += async (s, e) => await PrepareAsync();
            _play.Click += (s, e) => Play();
        }

        private async Task PrepareAsync()
        {
            _clientDir = GameLocator.Find(_config.GameExePath);
            if (_clientDir == null)
            {
                _status.Text = "Jogo não encontrado: coloque o launcher na pasta do jogo.";
                return;
            }

            // Crash reports go in the background: the update never waits for them.
            _ = CrashReporter.UploadPendingAsync(_config, _clientDir);

            // A Progress created on the UI thread runs its callback there, so the controls can be
            // set directly.
            var progress = new Progress<UpdateProgress>(p =>
            {
                // ProgressBar throws on a Value outside Minimum..Maximum, here 0 to 100.
                _progress.Value = p.Percent;
                _status.Text = p.Status;
            });
            await new FileUpdater(_config, _clientDir).RunAsync(progress);
            // Play is enabled whatever the update's outcome. Only a missing client keeps it off.
            _play.Enabled = true;
        }

        private void Play()
        {
            RegScript.ApplyLanguage(_clientDir);
            Process.Start(new ProcessStartInfo(Path.Combine(_clientDir, _config.GameExePath))
            {
                WorkingDirectory = _clientDir,
                UseShellExecute = false,
            });
            Close();
        }
    }
}
