/*
 * Replaces entries in the numbered Sprite*.idx/.pak archive pairs with same-named .spr files from
 * a sprite folder, then extracts an embedded executable and runs it. Main picks the root folder
 * and calls PatchNumbered. PatchNumbered loads each numbered index, appends every matching sprite
 * to the end of its pak through Append, and updates the entry's size and the previous entry's
 * Next. It then rewrites the changed indexes with Save. RunOriginal runs only when that step
 * throws nothing. Log gathers messages along the way, and Done shows them only when the exit code
 * is non-zero.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;

class LinPatch
{
    /// <summary>
    /// Each index entry is 28 bytes: a 20-byte name, a 4-byte size and a 4-byte Next. They follow
    /// an 8-byte header whose first 4 bytes hold the entry count.
    /// </summary>
    const int ENTRY = 28, NAMELEN = 20, HEADER = 8;
    /// <summary>
    /// Code page 28591 is ISO-8859-1, which maps each byte to exactly one character, so names
    /// round-trip byte for byte.
    /// </summary>
    static Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>
    /// Names, Sizes and Nexts are parallel lists, so index i in each describes the same entry.
    /// </summary>
    class Idx
    {
        public string IdxPath, PakPath, Name;
        public byte[] Head = new byte[HEADER];
        public List<byte[]> Names = new List<byte[]>();
        public List<uint> Sizes = new List<uint>();
        public List<uint> Nexts = new List<uint>();
        public bool Dirty, TailCut;
    }

    static Idx Load(string idxPath)
    {
        byte[] raw = File.ReadAllBytes(idxPath);
        Idx x = new Idx();
        x.IdxPath = idxPath;
        x.Name = Path.GetFileNameWithoutExtension(idxPath);
        x.PakPath = Path.Combine(Path.GetDirectoryName(idxPath), x.Name + ".pak");
        Buffer.BlockCopy(raw, 0, x.Head, 0, HEADER);
        int n = (int)BitConverter.ToUInt32(raw, 0);

        // .idx의 항목 표가 4바이트 모자랄 수 있다(꼬리침).
        // 그 경우 마지막 항목의 Next는 0으로 둔다.
        int excess = HEADER + n * ENTRY - raw.Length;
        if (excess == 4) x.TailCut = true;
        else if (excess != 0)
            throw new Exception(Path.GetFileName(idxPath) + " 크기가 맞지 않습니다.");

        for (int i = 0; i < n; i++)
        {
            int o = HEADER + i * ENTRY;
            byte[] nm = new byte[NAMELEN];
            Buffer.BlockCopy(raw, o, nm, 0, NAMELEN);
            x.Names.Add(nm);
            x.Sizes.Add(BitConverter.ToUInt32(raw, o + NAMELEN));
            // For the last entry, the Next field would start at raw.Length, so reading it would
            // run past the buffer.
            bool lost = x.TailCut && i == n - 1;
            x.Nexts.Add(lost ? 0u : BitConverter.ToUInt32(raw, o + NAMELEN + 4));
        }
        return x;
    }

    static void Save(Idx x)
    {
        int n = x.Names.Count;
        // Head is copied back unchanged and no entries are ever added, so the stored count still
        // matches n.
        byte[] raw = new byte[HEADER + n * ENTRY];
        Buffer.BlockCopy(x.Head, 0, raw, 0, HEADER);
        for (int i = 0; i < n; i++)
        {
            int o = HEADER + i * ENTRY;
            Buffer.BlockCopy(x.Names[i], 0, raw, o, NAMELEN);
            Buffer.BlockCopy(BitConverter.GetBytes(x.Sizes[i]), 0, raw, o + NAMELEN, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(x.Nexts[i]), 0, raw, o + NAMELEN + 4, 4);
        }
        // 꼬리침을 받았던 idx는 4바이트 없이 그대로 돌려준다.
        using (FileStream fs = new FileStream(x.IdxPath, FileMode.Create, FileAccess.Write))
            fs.Write(raw, 0, x.TailCut ? raw.Length - 4 : raw.Length);
    }

    static string ReadName(byte[] nm)
    {
        // Names are zero-terminated. With no zero byte, all 20 bytes form the name.
        int z = Array.IndexOf<byte>(nm, 0);
        return Latin1.GetString(nm, 0, z < 0 ? NAMELEN : z);
    }

    static StringBuilder _log = new StringBuilder();

    static int Main()
    {
        Log("=== Sprite 패치 ===");
        // sprite 폴더의 번호 아카이브를 직접 처리한다.
        string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.Equals(new DirectoryInfo(root).Name, "sprite", StringComparison.OrdinalIgnoreCase))
            root = Directory.GetParent(root).FullName;

        // PatchNumbered returns 0 on every path and signals failure only by throwing, so err ends
        // as 0 or 1.
        int err = 0;
        try { err = PatchNumbered(root); }
        catch (Exception ex) { Log("  실패  " + ex.Message); err++; }

        // 실패가 있으면 원본을 실행하지 않는다.
        if (err > 0)
        {
            Log("번호 아카이브 처리에 실패해 원본 팩을 진행하지 않습니다.");
            return Done(1);
        }
        return Done(RunOriginal(root));
    }

    static int PatchNumbered(string root)
    {
        string modRoot = Path.Combine(root, "sprite");
        if (!Directory.Exists(modRoot)) return 0;

        string[] mods = Directory.GetFiles(modRoot, "*.spr");
        if (mods.Length == 0) return 0;

        List<Idx> numbered = new List<Idx>();
        // The bare Sprite.idx is skipped, as is any index without a matching .pak.
        foreach (string ip in Directory.GetFiles(root, "Sprite*.idx"))
        {
            string nm = Path.GetFileNameWithoutExtension(ip);
            if (nm.Equals("Sprite", StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(Path.ChangeExtension(ip, ".pak"))) continue;
            numbered.Add(Load(ip));
        }
        if (numbered.Count == 0) return 0;

        Log("번호 아카이브 " + numbered.Count + "개 확인, sprite 파일 " + mods.Length + "개");

        // One write stream is kept per pak so that several replacements reuse it. The finally
        // block closes all of them even when an exception stops the loop.
        Dictionary<string, FileStream> open = new Dictionary<string, FileStream>();
        int patched = 0;
        try
        {
            foreach (string path in mods)
            {
                string fn = Path.GetFileName(path);
                byte[] data = null;
                // The same name may match in several archives or entries. Each match gets its own
                // appended copy, but the file is read only once.
                foreach (Idx x in numbered)
                    for (int j = 0; j < x.Names.Count; j++)
                    {
                        if (!string.Equals(ReadName(x.Names[j]), fn, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // 첫 항목은 앞 항목의 Next가 없어 옮길 수 없으므로 실패로 처리한다.
                        if (j == 0)
                            throw new Exception(fn + " 은 " + x.Name + ".idx 의 첫 항목이라 옮길 수 없습니다.");
                        if (data == null) data = File.ReadAllBytes(path);
                        x.Sizes[j] = (uint)data.Length;
                        // This table records where entry j's data starts in entry j-1's Next, so
                        // the new offset goes there.
                        x.Nexts[j - 1] = Append(open, x, data);
                        x.Dirty = true;
                        patched++;
                        Log("  교체  " + fn.PadRight(14) + x.Name + ".pak");
                    }
            }
        }
        finally
        {
            foreach (FileStream fs in open.Values) fs.Close();
        }

        // Indexes are rewritten only after all pak streams are closed.
        foreach (Idx x in numbered) if (x.Dirty) Save(x);

        if (patched == 0) Log("  번호 아카이브에 해당하는 이름 없음");
        return 0;
    }

    /// <summary>
    /// FileMode.Open requires the pak to exist already.
    /// </summary>
    static uint Append(Dictionary<string, FileStream> open, Idx a, byte[] data)
    {
        FileStream fs;
        if (!open.TryGetValue(a.PakPath, out fs))
        {
            // 데이터는 pak 끝에 붙인다. idx의 오프셋은 32비트라
            // 4GB를 넘기지 않도록 막는다.
            fs = new FileStream(a.PakPath, FileMode.Open, FileAccess.Write);
            open[a.PakPath] = fs;
        }
        // The old length is where the new data starts. Example: a 1000-byte pak and a 200-byte
        // sprite give a return of 1000, and the next append returns 1200.
        long off = fs.Length;
        if (off + data.Length > uint.MaxValue) throw new Exception(a.Name + ".pak 이 4GB를 넘습니다.");
        fs.Seek(0, SeekOrigin.End);
        fs.Write(data, 0, data.Length);
        fs.Flush();
        return (uint)off;
    }

    // 메시지를 모아 실패했을 때 보여준다.
    static void Log(string s) { _log.AppendLine(s); }
    static int Done(int code)
    {
        // A successful run shows nothing.
        if (code != 0)
            MessageBox.Show(_log.ToString(), "Sprite 패치 실패",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        return code;
    }

    static int RunOriginal(string root)
    {
        string exe = Path.Combine(root, "linpatch_orig.exe");
        try
        {
            // If the resource is absent, the stream is null. Read then throws, and the catch below
            // returns 1.
            using (Stream src = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("linpatch_orig.exe"))
            using (FileStream dst = new FileStream(exe, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[81920];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
            }

            Process p;
            try
            {
                ProcessStartInfo ps = new ProcessStartInfo(exe);
                ps.WorkingDirectory = root;
                ps.UseShellExecute = false;
                p = Process.Start(ps);
            }
            catch (Win32Exception)
            {
                ProcessStartInfo ps = new ProcessStartInfo(exe);
                ps.WorkingDirectory = root;
                ps.UseShellExecute = true;
                ps.Verb = "runas";
                p = Process.Start(ps);
            }
            p.WaitForExit();
            // The archive step leaves the .spr files in place. Any still present after the child
            // exits make the run return 1 whatever its exit code.
            int left = Directory.Exists(Path.Combine(root, "sprite"))
                ? Directory.GetFiles(Path.Combine(root, "sprite"), "*.spr").Length : 0;
            if (left > 0)
            {
                Log("원본 linpatch 가 sprite 파일 " + left
                    + "개를 처리하지 않았습니다 (종료코드 " + p.ExitCode + ").");
                return 1;
            }
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Log("원본 linpatch 실행 실패: " + ex.Message);
            return 1;
        }
        finally
        {
            // The extracted executable is deleted even on failure, and errors while deleting it
            // are ignored.
            try { if (File.Exists(exe)) File.Delete(exe); } catch { }
        }
    }
}
