/*
 * Builds the about-and-terms dialog entirely in code: a bold title label, a read-only scrolling
 * text box with the terms, and a close button. All three sit at fixed coordinates in a fixed-size
 * window. The caller decides through showVersion whether the title carries the version line.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorreTec
{
    /// <summary>
    /// The "SOBRE E TERMOS DE USO" dialog: the program's name, its version when asked for, and
    /// the terms of use.
    /// </summary>
    internal sealed class TermsForm : Form
    {
        public TermsForm(bool showVersion)
        {
            Text = "SOBRE E TERMOS DE USO";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Layout in this 560 × 400 area: the title runs from y 16 to 60, the terms from 70 to
            // 336 and the button from 352 to 384, each inset 20 from the left edge. The button's
            // 430 + 110 also ends 20 short of the right edge.
            ClientSize = new Size(560, 400);
            BackColor = Color.FromArgb(5, 5, 5);
            ForeColor = Color.FromArgb(245, 245, 245);
            Font = new Font("Segoe UI", 9f);

            Label title = new Label();
            // The version is written out here and again in UpdateNoticeForm's installed-version
            // text, so both must change together.
            title.Text = "MIDETRO LAB GPU EDITION" + (showVersion ? "\r\nVersao 4.10.0" : "");
            title.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            title.Location = new Point(20, 16);
            title.Size = new Size(520, 44);
            Controls.Add(title);

            TextBox terms = new TextBox();
            terms.Multiline = true;
            terms.ReadOnly = true;
            terms.ScrollBars = ScrollBars.Vertical;
            terms.BorderStyle = BorderStyle.None;
            terms.BackColor = Color.FromArgb(14, 14, 14);
            terms.ForeColor = Color.FromArgb(166, 166, 166);
            terms.Location = new Point(20, 70);
            terms.Size = new Size(520, 266);
            terms.Text =
                "Este programa executa benchmarks de terceiros (Heaven, Valley, Superposition, FurMark 2 e GravityMark) " +
                "em ciclos programados, com o GPU-Z e o MSI Afterburner acompanhando a placa de video." + "\r\n\r\n" +
                "Cada programa de terceiros pertence ao seu fabricante e segue a sua propria licenca. A execucao dos testes " +
                "de carga e de inteira responsabilidade do operador, que deve acompanhar a placa durante todo o ciclo." + "\r\n\r\n" +
                "A MIDETRO LAB não fornece, solicita nem armazena chaves ou licenças. O modo Stress do Superposition exige " +
                "uma chave válida, ativada diretamente no Superposition." + "\r\n\r\n" +
                "Os logs e relatórios registram a execução e o monitoramento. Eles não constituem certificação ou garantia do hardware.";
            Controls.Add(terms);

            Button close = new Button();
            close.Text = "FECHAR";
            // DialogResult OK closes the dialog when it is shown modally, with no click handler
            // needed.
            close.DialogResult = DialogResult.OK;
            close.FlatStyle = FlatStyle.Flat;
            close.BackColor = Color.FromArgb(22, 22, 22);
            close.Location = new Point(430, 352);
            close.Size = new Size(110, 32);
            Controls.Add(close);
            AcceptButton = close;
            // One button serves as both accept and cancel, so Enter and Escape both close with OK.
            CancelButton = close;
            // Focus on the button, so the terms do not open selected.
            ActiveControl = close;
        }
    }
}
