// Design-time editors under Mono's Windows Forms (run under Xvfb): the filter grid, the file/folder selectors, the About editor.
using System;
using System.ComponentModel;
using System.Data.CData.MySQL;
using System.Diagnostics;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using DataProvider;
using Xunit;

public class DesignTimeTests
{
    static void Sta(Action body)
    {
        Exception error = null;
        var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "design_" + Guid.NewGuid().ToString("N"))).FullName;

    static string[] Listed(PropertyGrid grid)
    {
        GridItem root = grid.SelectedGridItem;
        while (root.Parent != null) root = root.Parent;
        return root.GridItems.Cast<GridItem>().SelectMany(i => i.GridItemType == GridItemType.Category ? i.GridItems.Cast<GridItem>() : new[] { i })
            .Select(i => i.PropertyDescriptor.Name).ToArray();
    }

    static void Click(PropertyGrid grid, string text)
    {
        grid.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripButton>().Single(b => b.Text == text).PerformClick();
        Application.DoEvents();
    }

    [Fact]
    public void FilterGridShowsRequiredOrAllInSorterOrderAndEditsConnectionString() => Sta(() =>
    {
        var builder = new MySQLConnectionStringBuilder("Server=old.example;User=u1");
        using (var form = new Form())
        using (var grid = new BrowsableFilterGrid(new MyBrowsableAttribute()) { Dock = DockStyle.Fill, PropertySort = PropertySort.NoSort })
        {
            form.Controls.Add(grid);
            form.Show();
            grid.SelectedObject = builder;
            Application.DoEvents();

            Click(grid, "Show Required");
            Assert.Equal(new[] { "Database", "Password", "Port", "Server", "User" }, Listed(grid).OrderBy(n => n));
            grid.SelectedObject = builder;  // a new selection keeps the buttons and the filter
            Application.DoEvents();
            Assert.Equal(new[] { "Database", "Password", "Port", "Server", "User" }, Listed(grid).OrderBy(n => n));

            Click(grid, "Show All");
            GridItem root = grid.SelectedGridItem;
            while (root.Parent != null) root = root.Parent;
            var sorted = TypeDescriptor.GetConverter(builder).GetProperties((ITypeDescriptorContext)root, builder, grid.BrowsableAttributes.Cast<Attribute>().ToArray())
                .Cast<PropertyDescriptor>().Select(p => p.Name).ToArray();
            Assert.Equal(new[] { "Server", "Port", "User", "Password", "IntegratedSecurity", "Database", "AutoCache" }, sorted.Take(7));
            Assert.Equal(25, sorted.Length);
            Assert.Equal(sorted.OrderBy(n => n), Listed(grid).OrderBy(n => n));

            GridItem server = root.GridItems.Cast<GridItem>().SelectMany(i => i.GridItems.Cast<GridItem>().Concat(new[] { i })).First(i => i.PropertyDescriptor?.Name == "Server");
            server.PropertyDescriptor.SetValue(grid.SelectedObject, "db.example");
            Assert.Contains("Server=db.example", builder.ConnectionString);
            Assert.Contains("User=u1", builder.ConnectionString);
        }
    });

    static TreeNode FindNode(TreeNodeCollection nodes, string path)
    {
        foreach (TreeNode node in nodes)
        {
            string tag = node.Tag as string;
            if (tag == path) return node;
            if (tag == "Desktop://" || tag == "MyComputer://" || path.StartsWith(tag.TrimEnd('/') + "/"))
            {
                node.Expand();
                TreeNode found = FindNode(node.Nodes, path);
                if (found != null) return found;
            }
        }
        return null;
    }

    // Opens the property's editor as a PropertyGrid would, and plays the user's part in the dialog it shows.
    static object Edit(object component, string property, Action<Form> user)
    {
        PropertyDescriptor pd = TypeDescriptor.GetProperties(component)[property];
        var editor = (UITypeEditor)pd.GetEditor(typeof(UITypeEditor));
        Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle(null));
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) return;
                timer.Stop();
                user(dialog);
            };
            timer.Start();
            return editor.EditValue(null, null, pd.GetValue(component));
        }
    }

    static void Press(Form dialog, string text) => dialog.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    [Theory]
    [InlineData("Logfile")]
    [InlineData("Location")]
    public void SelectorReturnsChosenPathAndKeepsValueWhenCancelled(string property) => Sta(() =>
    {
        string dir = TempDir();
        var builder = new MySQLConnectionStringBuilder { Logfile = "old.log", Location = "old-schemas" };
        string chosen = property == "Logfile" ? Path.Combine(dir, "provider.log") : dir;

        object result = Edit(builder, property, dialog =>
        {
            TreeView tree = dialog.Controls.OfType<TreeView>().SingleOrDefault();
            if (tree != null)
            {
                tree.SelectedNode = FindNode(tree.Nodes, chosen);
                Press(dialog, "OK");
            }
            else
            {
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = chosen;
                Press(dialog, "Open");
            }
        });
        Assert.Equal(chosen, result);

        string before = property == "Logfile" ? builder.Logfile : builder.Location;
        Assert.Equal(before, Edit(builder, property, dialog => Press(dialog, "Cancel")));
    });

    [Fact]
    public void AboutEditorVisitsTheProductWebPage() => Sta(() =>
    {
        string dir = TempDir(), opened = Path.Combine(dir, "opened");
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" > '" + opened + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            var adapter = new MySQLDataAdapter();
            PropertyDescriptor about = TypeDescriptor.GetProperties(adapter)["About"];
            Assert.Contains("visit the product web page", about.Description);
            Assert.Equal(adapter.About, Edit(adapter, "About", dialog => dialog.Close()));
            for (int i = 0; i < 100 && !(File.Exists(opened) && new FileInfo(opened).Length > 0); i++) Thread.Sleep(100);
            string site = ((string)((DefaultValueAttribute)about.Attributes[typeof(DefaultValueAttribute)]).Value).Split(' ').Last();
            Assert.Equal("http://" + site, File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    });
}
