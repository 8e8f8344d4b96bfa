using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// Each test works in a scratch copy of the stand-in client folder from stubs/client.
public class SpritePatchTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly Type LinPatch = Assembly.LoadFrom(Path.Combine(Bin, "linpatch.exe")).GetType("LinPatch");
    static readonly byte[] Ph1 = Bundled("placeholder1.spr"), Ph2 = Bundled("placeholder2.spr");
    readonly string dir = Path.Combine(Path.GetTempPath(), "spritetest-" + Guid.NewGuid().ToString("N"));

    public SpritePatchTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "sprite"));
        foreach (string f in Directory.GetFiles(Path.Combine(Bin, "client")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
    }

    public void Dispose() { Directory.Delete(dir, true); }

    static byte[] Bundled(string name)
    {
        using (Stream s = Assembly.LoadFrom(Path.Combine(Bin, "SpriteSkin.exe")).GetManifestResourceStream(name))
        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    string At(string name) { return Path.Combine(dir, name); }
    long Len(string name) { return new FileInfo(At(name)).Length; }
    void Put(string exe) { File.Copy(Path.Combine(Bin, Path.GetFileName(exe)), At(exe)); }

    static Process Start(string file, string args)
    {
        return Process.Start(new ProcessStartInfo(file, args)
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
    }

    // Runs a program as a user does; where a failure box is expected, checks its title and closes it.
    int Run(string exe, string boxTitle = null)
    {
        using (Process p = Start("mono", "\"" + At(exe) + "\""))
        {
            if (boxTitle != null)
                using (Process x = Start("xdotool", "search --sync --onlyvisible --name . getwindowname key Return"))
                {
                    if (!x.WaitForExit(60000)) x.Kill();
                    Assert.Equal(boxTitle, x.StandardOutput.ReadToEnd().Trim());
                }
            if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail(exe + " did not end"); }
            return p.ExitCode;
        }
    }

    object Call(string method)
    {
        try { return LinPatch.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { dir }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    // placeholder1.spr, entry 1 of Sprite1.idx, now lies at the old end of Sprite1.pak.
    void AssertPatched(long oldPak)
    {
        byte[] idx = File.ReadAllBytes(At("Sprite1.idx"));
        Assert.Equal(Ph1, File.ReadAllBytes(At("Sprite1.pak")).Skip((int)oldPak));
        Assert.Equal((uint)Ph1.Length, BitConverter.ToUInt32(idx, 8 + 28 + 20));
        Assert.Equal((uint)oldPak, BitConverter.ToUInt32(idx, 8 + 24));
    }

    [Fact]
    public void SpriteSkinRestoresItsSpritesBesideItOrIntoItsOwnSpriteFolder()
    {
        Put("SpriteSkin.exe");
        File.WriteAllText(At("sprite/placeholder1.spr"), "an older, longer sprite");
        Assert.Equal(1, Run("SpriteSkin.exe", "스프라이트 스킨 복구 실패"));   // no linpatch.exe
        Assert.Equal(Ph1, File.ReadAllBytes(At("sprite/placeholder1.spr")));
        Assert.Equal(Ph2, File.ReadAllBytes(At("sprite/placeholder2.spr")));

        foreach (string f in Directory.GetFiles(At("sprite"))) File.Delete(f);
        Put("sprite/SpriteSkin.exe");
        // The bundled stand-in original as the client's linpatch.exe: with no Sprite.pak it exits 1.
        using (Stream s = LinPatch.Assembly.GetManifestResourceStream("linpatch_orig.exe"))
        using (FileStream f = File.Create(At("linpatch.exe"))) s.CopyTo(f);
        File.Delete(At("Sprite.pak"));
        Assert.Equal(1, Run("sprite/SpriteSkin.exe", "스프라이트 스킨 복구 실패"));
        Assert.Equal(Ph2, File.ReadAllBytes(At("sprite/placeholder2.spr")));
        Assert.False(Directory.Exists(At("sprite/sprite")));
    }

    [Fact]
    public void SpriteSkinRunsLinpatchWhichPatchesTheNumberedArchiveAndRunsTheOriginal()
    {
        Put("SpriteSkin.exe");
        Put("linpatch.exe");
        for (int run = 0; run < 2; run++)
        {
            long pak1 = Len("Sprite1.pak"), pak = Len("Sprite.pak");
            Assert.Equal(0, Run("SpriteSkin.exe"));
            AssertPatched(pak1);
            Assert.Equal(Ph1.Concat(Ph2), File.ReadAllBytes(At("Sprite.pak")).Skip((int)pak));
            Assert.Empty(Directory.GetFiles(At("sprite"), "*.spr"));
            Assert.False(File.Exists(At("linpatch_orig.exe")));
        }
    }

    [Fact]
    public void LinPatchStartedInsideSpriteWorksOnTheParentFolder()
    {
        Put("sprite/linpatch.exe");
        File.WriteAllBytes(At("sprite/placeholder1.spr"), Ph1);
        long pak1 = Len("Sprite1.pak");
        Assert.Equal(0, Run("sprite/linpatch.exe"));
        AssertPatched(pak1);
    }

    [Fact]
    public void LinPatchRefusesTheFirstEntryThenWritesNoIdxAndRunsNoOriginal()
    {
        Put("linpatch.exe");
        byte[] idx = File.ReadAllBytes(At("Sprite1.idx"));
        File.WriteAllBytes(At("sprite/placeholder1.spr"), Ph1);
        File.WriteAllBytes(At("sprite/base0.spr"), Ph2);
        Assert.Equal(1, Run("linpatch.exe", "Sprite 패치 실패"));
        Assert.Equal(idx, File.ReadAllBytes(At("Sprite1.idx")));
        Assert.True(File.Exists(At("sprite/base0.spr")));
    }

    [Fact]
    public void LinPatchRefusesAWrongSizedIdxAndWritesAFourByteShortOneBackShort()
    {
        byte[] idx = File.ReadAllBytes(At("Sprite1.idx"));
        File.WriteAllBytes(At("sprite/PlaceHolder1.spr"), Ph1);   // names match regardless of case
        File.WriteAllBytes(At("Sprite1.idx"), idx.Take(idx.Length - 3).ToArray());
        Assert.Contains("Sprite1.idx", Assert.ThrowsAny<Exception>(() => Call("PatchNumbered")).Message);

        File.WriteAllBytes(At("Sprite1.idx"), idx.Take(idx.Length - 4).ToArray());
        long pak1 = Len("Sprite1.pak");
        Assert.Equal(0, Call("PatchNumbered"));
        Assert.Equal(idx.Length - 4, Len("Sprite1.idx"));
        AssertPatched(pak1);
    }

    [Fact]
    public void LinPatchLeavesSpriteIdxAndANumberedIdxWithNoPakAlone()
    {
        File.Delete(At("Sprite1.pak"));
        File.WriteAllBytes(At("sprite/placeholder1.spr"), Ph1);   // entry 1 of Sprite1.idx
        File.WriteAllBytes(At("sprite/placeholder2.spr"), Ph2);   // entry 1 of Sprite.idx
        byte[] idx = File.ReadAllBytes(At("Sprite.idx")), idx1 = File.ReadAllBytes(At("Sprite1.idx"));
        Assert.Equal(0, Call("PatchNumbered"));
        Assert.Equal(idx, File.ReadAllBytes(At("Sprite.idx")));
        Assert.Equal(idx1, File.ReadAllBytes(At("Sprite1.idx")));
    }

    [Fact]
    public void LinPatchFailsWhenTheOriginalLeavesASprAndDeletesItsCopy()
    {
        File.Delete(At("Sprite.pak"));   // the stand-in original then takes nothing
        File.WriteAllBytes(At("sprite/placeholder2.spr"), Ph2);
        Assert.Equal(1, Call("RunOriginal"));
        Assert.Contains("sprite 파일 1개를 처리하지 않았습니다", LinPatch.GetField("_log", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null).ToString());
        Assert.False(File.Exists(At("linpatch_orig.exe")));
    }
}
