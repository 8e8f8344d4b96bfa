using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal class SpriteSkin
{
    private const string MODE = "복구";

    private static StringBuilder _log = new StringBuilder();
    private static void Log(string s) { _log.AppendLine(s); }

    private static int Main()
    {
        // 1) 이 프로그램이 들어 있는 폴더를 기준으로 대상을 잡는다(프로그램 안에 박힌 경로 아님).
        //    이 프로그램이 sprite 폴더 안에 든 경우엔 그 sprite 폴더를 대상으로 한다.
        string self = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string target;
        if (string.Equals(new DirectoryInfo(self).Name, "sprite", StringComparison.OrdinalIgnoreCase))
            target = self;                                                  // 이미 sprite 폴더 안
        else
        {
            target = Path.Combine(self, "sprite");                          // 옆에 sprite 폴더를 만든다
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
        }
        Log("대상 폴더: " + target);

        // 2) 동봉한 .spr 원본 파일들을 다시 풀어낸다(덮어쓰기).
        Assembly asm = Assembly.GetExecutingAssembly();
        string[] names = asm.GetManifestResourceNames();
        // Sorting gives the same extraction order on every run.
        Array.Sort(names, StringComparer.OrdinalIgnoreCase);
        int done = 0, fail = 0;
        foreach (string name in names)
        {
            if (!name.EndsWith(".spr", StringComparison.OrdinalIgnoreCase)) continue;   // .spr 외 리소스는 제외
            // The full manifest resource name becomes the file name, so each resource must be
            // named exactly like the sprite file it restores.
            string dest = Path.Combine(target, name);
            try
            {
                // FileMode.Create truncates any existing file, so each restore overwrites the
                // client's current sprite.
                using (Stream src = asm.GetManifestResourceStream(name))
                using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[81920]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                }
                done++;
            }
            catch (Exception ex) { Log("실패  " + name + "  (" + ex.Message + ")"); fail++; }
        }
        Log(done + "개 복구");
        // A single failed file stops everything here, before the patch program runs; a locked file
        // usually means the game still has it open.
        if (fail > 0) { Log("게임이 실행 중이면 종료하고 다시 실행해 주세요."); return Done(1); }

        // 3) 클라이언트 폴더의 linpatch.exe 를 실행하고 끝날 때까지 기다린다.
        string clientDir = target;
        // The patch program is looked up one level above the sprite folder.
        if (string.Equals(new DirectoryInfo(target).Name, "sprite", StringComparison.OrdinalIgnoreCase))
        {
            DirectoryInfo par = Directory.GetParent(target);
            if (par != null) clientDir = par.FullName;
        }
        string linpatch = Path.Combine(clientDir, "linpatch.exe");
        if (!File.Exists(linpatch))
        {
            Log("linpatch.exe 를 찾지 못했습니다: " + linpatch);
            Log("클라이언트 폴더에 linpatch.exe 를 넣고 다시 실행해 주세요.");
            return Done(1);
        }
        try
        {
            Process p;
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(linpatch);
                si.WorkingDirectory = clientDir; si.UseShellExecute = false;
                p = Process.Start(si);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // 권한 부족 등으로 실행되지 않으면 UAC 관리자 승급으로 다시 실행한다.
                ProcessStartInfo si = new ProcessStartInfo(linpatch);
                // Elevation needs shell execution. If the user declines the prompt, Process.Start
                // throws again and the outer catch logs it.
                si.WorkingDirectory = clientDir; si.UseShellExecute = true; si.Verb = "runas";
                p = Process.Start(si);
            }
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                Log("linpatch.exe 가 오류로 끝났습니다 (종료코드 " + p.ExitCode + ").");
                return Done(1);
            }
        }
        catch (Exception ex) { Log("linpatch.exe 실행 실패: " + ex.Message); return Done(1); }
        return Done(0);
    }

    private static int Done(int code)
    {
        // Success exits silently; only a failure shows the collected log.
        if (code != 0) MessageBox.Show(_log.ToString(), "스프라이트 스킨 복구 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return code;
    }
}
