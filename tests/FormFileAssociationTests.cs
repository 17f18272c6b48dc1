/*
 * Tests drive the association dialog through its controls against a throwaway registry: each test
 * clears or seeds extension keys under HKEY_CLASSES_ROOT, opens the form, toggles checkboxes or
 * clicks a button, then reads default values back. The static constructor must run before any
 * Registry access. Box and Click find controls by name, so renaming a control in the form breaks
 * these tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FileAssociation;
using Microsoft.Win32;
using Xunit;

public class FormFileAssociationTests
{
    /// <summary>
    /// Order matters: the icons array and the expected values in CancelWritesNoAssociation are
    /// index-aligned with this list.
    /// </summary>
    static readonly string[] Exts = { "bmp", "gif", "jpeg", "jpg", "tif", "tiff", "png", "jp2", "j2k", "jpc", "j2c" };

    // Mono reads MONO_REGISTRY_PATH at the first Registry access: point it at a fresh folder first.
    static FormFileAssociationTests()
    {
        // The Guid gives each run its own folder, so keys left by earlier runs cannot affect
        // results.
        string dir = Path.Combine(Path.GetTempPath(), "FileAssociationTests-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
    }

    // null: no .ext key; "": a key with no default value; else the key's default value.
    static void SetExt(string ext, string value)
    {
        // Passing false skips the exception for a missing key, so clearing also works on an empty
        // registry.
        Registry.ClassesRoot.DeleteSubKeyTree("." + ext, false);
        if (value == null)
            return;
        using (RegistryKey rk = Registry.ClassesRoot.CreateSubKey("." + ext))
            if (value != "")
                rk.SetValue("", value);
    }

    static string Value(string key)
    {
        // The null-conditional turns a missing key into null, which the assertions compare against
        // directly.
        using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(key))
            return (string)rk?.GetValue("");
    }

    static FormFileAssociation Open()
    {
        var form = new FormFileAssociation();
        // Show does not block as ShowDialog would, and the tests expect the checkboxes to reflect
        // the registry once it returns.
        form.Show();
        return form;
    }

    static CheckBox Box(Form form, string name) => (CheckBox)form.Controls[name];

    static void Click(Form form, string name) => ((Button)form.Controls[name]).PerformClick();

    [Fact]
    public void OpeningRegistersPerExtensionProgIDs()
    {
        // Removing the ProgID keys first means the values checked below can only have come from
        // opening the form.
        foreach (string ext in Exts)
            Registry.ClassesRoot.DeleteSubKeyTree("Mview21Net" + ext, false);
        string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        // icons[i] is the icon-file suffix for Exts[i]; for example, index 2 ("jpeg") expects
        // Penguin_jpg.ico,0.
        string[] icons = { "", "", "_jpg", "_jpg", "_tiff", "_tiff", "", "_jpeg2000", "_jpeg2000", "_jpeg2000", "_jpeg2000" };

        Open().Close();

        for (int i = 0; i < Exts.Length; i++)
        {
            string progId = "Mview21Net" + Exts[i];
            Assert.Equal("Mview21で開く(&O)", Value(progId + @"\shell\open"));
            Assert.Equal("\"" + dir + @"\Mview21.net.exe"" %1", Value(progId + @"\shell\open\command"));
            Assert.Equal(dir + @"\Penguin" + icons[i] + ".ico,0", Value(progId + @"\DefaultIcon"));
        }
    }

    [Fact]
    public void OpeningTicksTheTypesAlreadyAssociated()
    {
        foreach (string ext in Exts)
            SetExt(ext, null);
        // Both the bare "Mview21.net" value and a per-extension ProgID count as associated, while
        // a foreign ProgID or a key with no default value leaves its box unticked.
        SetExt("jpeg", "Mview21.net");
        SetExt("j2c", "Mview21Netj2c");
        SetExt("gif", "Mview21Netgif");
        SetExt("png", "pngfile");
        SetExt("tif", "");

        var form = Open();

        Assert.True(Box(form, "chkJPG").Checked);
        Assert.True(Box(form, "chkJPEG2000").Checked);
        Assert.True(Box(form, "chkGIF").Checked);
        Assert.False(Box(form, "chkPNG").Checked);
        Assert.False(Box(form, "chkTIFF").Checked);
        Assert.False(Box(form, "chkBMP").Checked);
        form.Close();
    }

    [Fact]
    public void OkAssociatesTheTickedTypes()
    {
        foreach (string ext in Exts)
            SetExt(ext, null);
        // On OK, jp2 is rewritten to its per-extension ProgID, and j2c, which has no key, is
        // written too because its group stays ticked; unticked jpeg and gif get the Applications
        // value, and png, never ticked, keeps pngfile.
        SetExt("jp2", "Mview21.net");
        SetExt("jpeg", "Mview21.net");
        SetExt("gif", "Mview21Netgif");
        SetExt("png", "pngfile");
        var form = Open();
        Box(form, "chkBMP").Checked = true;
        Box(form, "chkTIFF").Checked = true;
        Box(form, "chkJPG").Checked = false;
        Box(form, "chkGIF").Checked = false;

        Click(form, "btnOK");

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("Mview21Netbmp", Value(".bmp"));
        Assert.Equal("Mview21Nettif", Value(".tif"));
        Assert.Equal("Mview21Nettiff", Value(".tiff"));
        Assert.Equal("Mview21Netjp2", Value(".jp2"));
        Assert.Equal("Mview21Netj2c", Value(".j2c"));
        Assert.Equal(@"Applications\mspaint.exe", Value(".jpeg"));
        Assert.Equal(@"Applications\mspaint.exe", Value(".gif"));
        Assert.Equal("pngfile", Value(".png"));
    }

    [Fact]
    public void CancelWritesNoAssociation()
    {
        foreach (string ext in Exts)
            SetExt(ext, null);
        SetExt("jpeg", "Mview21.net");
        SetExt("gif", "Mview21Netgif");
        SetExt("png", "pngfile");
        var form = Open();
        Box(form, "chkBMP").Checked = true;
        Box(form, "chkJPG").Checked = false;

        Click(form, "btnCancel");

        Assert.Equal(DialogResult.Cancel, form.DialogResult);
        // Expected values follow Exts order: only the seeded keys exist, unchanged.
        Assert.Equal(new[] { null, "Mview21Netgif", "Mview21.net", null, null, null, "pngfile", null, null, null, null },
            Exts.Select(ext => Value("." + ext)).ToArray());
    }
}
