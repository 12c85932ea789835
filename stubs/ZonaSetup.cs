// Stand-in for the vendor's silent installer ZonaSetup.exe, written from the installer bundle's call alone (not the vendor's code).
// It lays down placeholder Zona.exe and Zona.jar, registers the install under HKCU and records, without applying, the start-up, torrent and firewall choices.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

class ZonaSetup {
    static void Main(string[] args){
        var o=new Dictionary<string,string>();for(int i=0;i<args.Length;i++)if(args[i]!="/silent")o[args[i].TrimStart('/')]=i+1<args.Length?args[++i]:"";
        string dir=o["installDir"],downloads,log;
        Directory.CreateDirectory(dir);if(o.TryGetValue("downloadDir",out downloads))Directory.CreateDirectory(downloads);
        File.WriteAllBytes(Path.Combine(dir,"Zona.exe"),new byte[0]);File.WriteAllBytes(Path.Combine(dir,"Zona.jar"),new byte[0]);
        using(var key=Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Zona")){key.SetValue("DisplayName","Zona");key.SetValue("InstallLocation",dir);key.SetValue("DisplayIcon",Path.Combine(dir,"Zona.exe"));}
        if(o.TryGetValue("logPath",out log))File.AppendAllText(log,"Installed Zona.exe and Zona.jar in "+dir+"; registered HKCU Uninstall\\Zona; downloadDir="+downloads+"; recorded, not applied: loadWithWindows="+o["loadWithWindows"]+" associateTorrentFile="+o["associateTorrentFile"]+" exceptFirewall="+o["exceptFirewall"]+Environment.NewLine);
    }
}
