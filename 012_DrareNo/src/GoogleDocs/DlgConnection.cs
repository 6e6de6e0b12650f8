using System.Windows.Forms;
using DrareNo.Base;

namespace DrareNo.GoogleDocs
{
    /// <summary>
    /// Edits a connection: its name, the Google account and the proxy. The password is kept
    /// decrypted in the connection, so it is shown masked as it is.
    /// </summary>
    internal sealed class DlgConnection : Form
    {
        private Config.Connection connection;
        private readonly TextBox txtName = new TextBox { Name = "txtName" };
        private readonly TextBox txtUsername = new TextBox { Name = "txtUsername" };
        private readonly TextBox txtPassword = new TextBox { Name = "txtPassword", UseSystemPasswordChar = true };
        private readonly TextBox txtProxyHost = new TextBox { Name = "txtProxyHost" };
        private readonly TextBox txtProxyPort = new TextBox { Name = "txtProxyPort" };

        public void Init(Config config, Config.Connection connection)
        {
            this.connection = connection;
            int top = 12;
            foreach (var row in new[] { ("Name", txtName, connection.name), ("Username", txtUsername, connection.username),
                ("Password", txtPassword, connection.password), ("Proxy host", txtProxyHost, connection.proxyHost), ("Proxy port", txtProxyPort, connection.proxyPort) })
            {
                Controls.Add(new Label { Text = row.Item1, Left = 12, Top = top + 3, Width = 100 });
                row.Item2.Text = row.Item3 ?? "";
                row.Item2.SetBounds(120, top, 250, 20);
                Controls.Add(row.Item2);
                top += 28;
            }
            DialogButtons.Add(this, top, OnOK);
        }

        private void OnOK()
        {
            connection.name = txtName.Text;
            connection.username = txtUsername.Text;
            connection.password = txtPassword.Text;
            connection.proxyHost = txtProxyHost.Text;
            connection.proxyPort = txtProxyPort.Text;
        }
    }
}
