// Stand-in for the game client's own original patcher (linpatch_orig.exe), which can't be had here.
// Run in the client folder, it appends each sprite/*.spr to Sprite.pak there and deletes that .spr,
// printing a line a file, and exits 0; with no Sprite.pak it takes nothing and exits 1.
using System;
using System.IO;

class LinPatchOrig
{
    static int Main()
    {
        if (!File.Exists("Sprite.pak")) { Console.WriteLine("Sprite.pak not found"); return 1; }
        string[] sprs = Directory.Exists("sprite") ? Directory.GetFiles("sprite", "*.spr") : new string[0];
        Array.Sort(sprs, StringComparer.OrdinalIgnoreCase);
        using (FileStream pak = new FileStream("Sprite.pak", FileMode.Append, FileAccess.Write))
            foreach (string spr in sprs)
            {
                byte[] data = File.ReadAllBytes(spr);
                pak.Write(data, 0, data.Length);
                pak.Flush();
                File.Delete(spr);
                Console.WriteLine("taken " + Path.GetFileName(spr));
            }
        return 0;
    }
}
