// Stand-in for the directory object picker: a small form that asks for an account name, as
// DOMAIN\name or name (an account of this computer), and answers it as a WinNT directory path.
using System;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    /// <summary>
    /// The object type and location properties are stored but never read, so any name may be typed,
    /// unlike the real picker, which limits its search by them.
    /// </summary>
    [Flags]
    public enum ObjectTypes
    {
        None = 0,
        Users = 1,
        Groups = 2,
        Computers = 4
    }

    [Flags]
    public enum Locations
    {
        None = 0,
        LocalComputer = 1,
        JoinedDomain = 2,
        GlobalCatalog = 4,
        All = LocalComputer | JoinedDomain | GlobalCatalog
    }

    public class DirectoryObject
    {
        public DirectoryObject(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; private set; }
        public string Path { get; private set; }
    }

    public class DirectoryObjectPickerDialog
    {
        public ObjectTypes AllowedObjectTypes { get; set; }
        public ObjectTypes DefaultObjectTypes { get; set; }
        public Locations AllowedLocations { get; set; }
        public Locations DefaultLocations { get; set; }
        public DirectoryObject SelectedObject { get; private set; }

        public DialogResult ShowDialog()
        {
            using (var form = new Form { Text = "Select User", Width = 360, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var name = new TextBox { Left = 10, Top = 10, Width = 320 };
                var ok = new Button { Text = "OK", Left = 170, Top = 45, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Left = 255, Top = 45, DialogResult = DialogResult.Cancel };
                form.Controls.AddRange(new Control[] { name, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                var result = form.ShowDialog();
                if (result == DialogResult.OK && name.Text.Trim().Length > 0)
                {
                    var parts = name.Text.Trim().Split('\\');
                    var domain = parts.Length > 1 ? parts[0] : Environment.MachineName;
                    var account = parts[parts.Length - 1];
                    SelectedObject = new DirectoryObject(account, "WinNT://" + domain + "/" + account);
                    return DialogResult.OK;
                }
                return DialogResult.Cancel;
            }
        }
    }
}
