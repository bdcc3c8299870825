/*
 * Modal dialog that asks for a group name, picked from existing groups or typed in, plus a label
 * for a device, and hands both back through the two read-only properties once the user saves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace RentaZa.Panel
{
    public partial class AddToGroupWindow : Window
    {
        public string GroupName { get; private set; } = "";
        public string ConnLabel { get; private set; } = "";

        public AddToGroupWindow(IEnumerable<string> existingGroups, string deviceId, string defaultLabel)
        {
            InitializeComponent();
            FlowDirection = Loc.Flow;
            lblDevice.Text = deviceId;
            foreach (var g in existingGroups) cmbGroup.Items.Add(g);
            // The first existing group is preselected, so with any groups present the dialog opens
            // with a valid name and the user usually only edits the label.
            if (cmbGroup.Items.Count > 0) cmbGroup.SelectedIndex = 0;
            txtLabel.Text = defaultLabel;
            Loaded += (_, _) =>
            {
                if (cmbGroup.Items.Count == 0) cmbGroup.Focus();
                else { txtLabel.Focus(); txtLabel.SelectAll(); }
            };
        }

        private void OnKeyDownSubmit(object sender, KeyEventArgs e)
        {
            // KeyEventArgs is a RoutedEventArgs, so Enter reuses the Save path and its validation
            // directly.
            if (e.Key == Key.Enter) OnSave(sender, e);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // A blank name keeps the dialog open and leaves both properties at their empty
            // defaults.
            string name = (cmbGroup.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                lblError.Text = Loc.T("Msg_EnterGroupName");
                lblError.Visibility = Visibility.Visible;
                cmbGroup.Focus();
                return;
            }
            GroupName = name;
            ConnLabel = (txtLabel.Text ?? "").Trim();
            // Cancel closes without setting DialogResult, so ShowDialog returns false and callers
            // should read the properties only on true.
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();
    }
}
