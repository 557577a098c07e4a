/*
 * Defines viewer tabs and an Enter-key handler that runs the customer login.
 */
using FenleRo.Shared;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenleRo.Tray;

public sealed partial class StatusForm : Form {
    enum ViewerTab { Status, Ticket, MyTickets, Settings }

    KeyEventHandler LoginOnEnter(TextBox email, TextBox password, Button signIn) => async (_, key) => {
        if (key.KeyCode != Keys.Enter) return;
        // Marks Enter handled so the text box gets no key press from it.
        key.SuppressKeyPress = true;
        await LoginCustomerAsync(email, password, signIn);
    };
}
