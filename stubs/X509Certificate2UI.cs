// Stand-in for Windows' certificate selection dialog (X509Certificate2UI of System.Security), which Mono
// leaves unimplemented: a plain modal WinForms dialog. Compiled into UICertificado only off Windows.
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace DraviTro.MP.FirmaDigital.IE
{
    static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection seleccionados = new X509Certificate2Collection();
            using (Form dialogo = new Form())
            {
                ListBox lista = new ListBox();
                lista.Dock = DockStyle.Fill;
                // Each certificate is shown only by its Subject string, unlike the Windows dialog,
                // which lists columns such as issuer and expiration date.
                lista.DisplayMember = "Subject";
                lista.SelectionMode = selectionFlag == X509SelectionFlag.SingleSelection ? SelectionMode.One : SelectionMode.MultiExtended;
                foreach (X509Certificate2 certificado in certificates)
                {
                    lista.Items.Add(certificado);
                }

                Label mensaje = new Label();
                mensaje.Text = message;
                mensaje.Dock = DockStyle.Top;

                Button aceptar = new Button();
                aceptar.Text = "Aceptar";
                aceptar.DialogResult = DialogResult.OK;
                Button cancelar = new Button();
                cancelar.Text = "Cancelar";
                cancelar.DialogResult = DialogResult.Cancel;
                FlowLayoutPanel botones = new FlowLayoutPanel();
                botones.Dock = DockStyle.Bottom;
                botones.FlowDirection = FlowDirection.RightToLeft;
                botones.AutoSize = true;
                botones.Controls.AddRange(new Control[] { cancelar, aceptar });

                dialogo.Text = title;
                dialogo.AcceptButton = aceptar;
                dialogo.CancelButton = cancelar;
                dialogo.Controls.AddRange(new Control[] { lista, mensaje, botones });

                if (dialogo.ShowDialog() == DialogResult.OK)
                {
                    foreach (X509Certificate2 certificado in lista.SelectedItems)
                    {
                        seleccionados.Add(certificado);
                    }
                }
            }
            return seleccionados;
        }
    }
}
