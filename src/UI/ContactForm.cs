/*
 * Dialog for editing one contact. The constructor builds Result from the given contact, or from a
 * new one holding the optional number, and ValidateAndSave writes the trimmed fields back once a
 * number is present.
 */
using FentaNor.Core;
using System.Drawing;
using System.Windows.Forms;


namespace FentaNor.UI;

internal sealed class ContactForm : DialogBase
{
    public Contact Result { get; }
    private readonly TextBox name, number, note;

    public ContactForm(Contact existing, string number_ = null) : base(existing == null ? "Adicionar contato" : "Editar contato", 420)
    {
        // A new Contact is built in both cases, so the passed contact is not written by this form.
        // number_ only prefills new contacts.
        Result = existing == null
            ? new Contact { Number = number_ ?? "" }
            : new Contact { Name = existing.Name, Number = existing.Number, Note = existing.Note };

        name = Field("Nome", Text_(Result.Name));
        number = Field("Número", Text_(Result.Number), "Número, ramal ou endereço SIP (usuario@dominio).");
        note = Field("Observação", Text_(Result.Note));
        FinishLayout();
        // Adds 10 pixels after FinishLayout has fitted the dialog to its content.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 10);
    }

    protected override bool ValidateAndSave()
    {
        if (string.IsNullOrWhiteSpace(number.Text))
        {
            MessageBox.Show(this, "Informe o número do contato.", "Contato", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A blank name falls back to the number: with the name empty and the number " 1001 ", both
        // Name and Number become "1001".
        Result.Name = string.IsNullOrWhiteSpace(name.Text) ? number.Text.Trim() : name.Text.Trim();
        Result.Number = number.Text.Trim();
        Result.Note = note.Text.Trim();
        return true;
    }
}
