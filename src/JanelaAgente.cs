/*
 * Shows a modal dialog for editing the agent settings returned by ConfigAgente.Carregar. Each
 * field and checkbox starts from the loaded values. The edits are written back into that same
 * config object and passed to Agente.Reconfigurar only when the dialog ends with OK. Cancelling or
 * closing the window discards every change. The form is disposed on both paths.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MonitorPC
{
    // Janela de configuração do agente: servidor, chave e o modo
    // SEM SUPERVISÃO (máquina sem operador).
    internal static class JanelaAgente
    {
        public static void Abrir()
        {
            ConfigAgente cfg = ConfigAgente.Carregar();
            Form f = new Form();
            f.Text = "PCVitalis - Suporte remoto";
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.ClientSize = new Size(520, 330);
            f.Font = new Font("Segoe UI", 9f);

            // The helpers lay out one row at a time: the label sits at x=16 and the edit box at
            // x=170 on the same y. The label is shifted 3 pixels down so its text lines up with
            // the box. Rows are 32 pixels apart, from 20 to 116.
            Func<string, int, Label> novoRotulo = (texto, y) => {
                Label l = new Label(); l.Text = texto; l.SetBounds(16, y + 3, 150, 20); l.AutoSize = false; f.Controls.Add(l); return l; };
            Func<string, int, TextBox> novoEdit = (valor, y) => {
                TextBox t = new TextBox(); t.Text = valor; t.SetBounds(170, y, 330, 22); f.Controls.Add(t); return t; };

            novoRotulo("Endereco do servidor", 20);
            TextBox edServidor = novoEdit(cfg.Servidor, 20);
            novoRotulo("Chave de acesso", 52);
            TextBox edChave = novoEdit(cfg.Chave, 52);
            novoRotulo("Nome desta maquina", 84);
            TextBox edNome = novoEdit(cfg.Nome, 84);
            novoRotulo("Cliente / grupo", 116);
            TextBox edGrupo = novoEdit(cfg.Grupo, 116);

            CheckBox chkNaoSuper = new CheckBox();
            chkNaoSuper.Text = "Permitir acesso SEM supervisao (maquina sem operador, tipo servidor)";
            chkNaoSuper.SetBounds(18, 152, 490, 24); chkNaoSuper.Checked = cfg.PermitirNaoSupervisionado; f.Controls.Add(chkNaoSuper);
            CheckBox chkAtivo = new CheckBox();
            chkAtivo.Text = "Manter esta maquina conectada ao servidor de suporte";
            chkAtivo.SetBounds(18, 178, 490, 24); chkAtivo.Checked = cfg.Ativo; f.Controls.Add(chkAtivo);
            Label aviso = new Label();
            aviso.SetBounds(18, 210, 486, 46);
            // The machine identifier is only displayed here and is never edited or saved by this
            // dialog.
            aviso.Text = "Sem a opcao acima, todo acesso remoto pede autorizacao na tela de quem\r\n" +
                         "esta usando o computador. Identificador desta maquina: " + cfg.Id;
            f.Controls.Add(aviso);
            Label status = new Label();
            // The status text is read once when the dialog opens and is not refreshed while it
            // stays open.
            status.SetBounds(18, 258, 486, 20); status.Text = Agente.Descricao(); f.Controls.Add(status);

            Button bSalvar = new Button(); bSalvar.Text = "Salvar"; bSalvar.SetBounds(320, 288, 90, 28);
            // Setting DialogResult on the buttons closes the modal dialog with that result. No
            // click handlers are needed, and AcceptButton and CancelButton map Enter and Esc to
            // them.
            bSalvar.DialogResult = DialogResult.OK;
            Button bCanc = new Button(); bCanc.Text = "Cancelar"; bCanc.SetBounds(416, 288, 90, 28);
            bCanc.DialogResult = DialogResult.Cancel;
            f.Controls.Add(bSalvar); f.Controls.Add(bCanc);
            f.AcceptButton = bSalvar; f.CancelButton = bCanc;

            if (f.ShowDialog() == DialogResult.OK)
            {
                // Surrounding spaces are trimmed, and a blank field is stored as an empty string.
                cfg.Servidor = edServidor.Text.Trim();
                cfg.Chave = edChave.Text.Trim();
                cfg.Nome = edNome.Text.Trim();
                cfg.Grupo = edGrupo.Text.Trim();
                cfg.PermitirNaoSupervisionado = chkNaoSuper.Checked;
                cfg.Ativo = chkAtivo.Checked;
                Agente.Reconfigurar(cfg);
            }
            // A form shown with ShowDialog is not disposed when it closes, so it and its controls
            // are released here explicitly.
            f.Dispose();
        }
    }
}
