using EvdeVex.Core.Comms;

namespace EvdeVex.Tray;

public class InboxForm : Form
{
    public InboxForm()
    {
        Text = "EvdeVex — Inbox";
        Width = 520;
        Height = 400;
        StartPosition = FormStartPosition.CenterScreen;

        // items and listBox rows stay index-aligned. Reload rebuilds both together, and the
        // selection handler indexes items by list position.
        var items = new List<InboxItem>();
        var listBox = new ListBox { Dock = DockStyle.Top, Height = 180 };
        var detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        var openLinkButton = new Button { Text = "Open Link", Dock = DockStyle.Bottom, Enabled = false };
        var clearReadButton = new Button { Text = "Clear read", Dock = DockStyle.Bottom, Height = 28 };

        void Reload()
        {
            items.Clear();
            items.AddRange(InboxStore.Read());
            listBox.Items.Clear();
            foreach (var it in items)
            {
                listBox.Items.Add($"[{it.ReceivedAt.LocalDateTime:yyyy-MM-dd HH:mm}] {it.Title}");
            }
            detail.Text = items.Count == 0 ? "No notifications yet." : "";
            // Reloading clears the selection, so no link is left attached to the button.
            openLinkButton.Enabled = false;
        }

        listBox.SelectedIndexChanged += (_, _) =>
        {
            // Guards the -1 raised while Reload clears the list.
            if (listBox.SelectedIndex < 0 || listBox.SelectedIndex >= items.Count) return;
            var sel = items[listBox.SelectedIndex];
            detail.Text = sel.Title + "\r\n\r\n" + sel.Body;
            openLinkButton.Enabled = !string.IsNullOrEmpty(sel.Link);
            openLinkButton.Tag = sel.Link;

            // Items without a NotificationId are never persisted as read. Setting sel.Read locally
            // stops repeat MarkRead calls while the form stays open.
            if (!sel.Read && !string.IsNullOrEmpty(sel.NotificationId))
            {
                InboxStore.MarkRead(sel.NotificationId);
                sel.Read = true;
            }
        };

        openLinkButton.Click += (_, _) =>
        {
            // Only absolute http or https links go to the shell. Any other scheme or malformed
            // text is ignored without a message.
            if (openLinkButton.Tag is string link && !string.IsNullOrEmpty(link)
                && Uri.TryCreate(link, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
        };

        clearReadButton.Click += (_, _) =>
        {
            InboxStore.ClearRead();
            Reload();
        };

        Reload();

        // Docking runs in reverse add order: clearReadButton takes the very bottom, then listBox
        // the top, openLinkButton above Clear read, and detail fills the rest. Reordering these
        // Adds changes the layout.
        Controls.Add(detail);
        Controls.Add(openLinkButton);
        Controls.Add(listBox);
        Controls.Add(clearReadButton);
    }
}
