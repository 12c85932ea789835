using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

class Bundle : Form {
    const string YURL="https://download.yandex.ru/downloadable_soft/browser/1235976/Yandex.exe";
    const string YHASH="57638860D736F2DCD71FE5446C11B37B35A1B205FA6158A61CC26DC75FFA749A";
    const string ZHASH="0AD33F36E2A8B854DA361C027C19E9D3CE178DCE085DC6C8DD2C979C10AB4CF1";

    CheckBox startup=new CheckBox(),torrents=new CheckBox(),firewall=new CheckBox(),run=new CheckBox(),browser=new CheckBox();
    TextBox folder=new TextBox(),download=new TextBox();
    Button next=new Button(),back=new Button(),downloadBrowse=new Button();
    ProgressBar progress=new ProgressBar();
    Label status=new Label();
    Panel settings=new Panel();
    PictureBox logo=new PictureBox();
    bool busy,finished,browserFailed,alreadyInstalled;
    Label existingNote;
    string installedPath,work,logs;
    bool preview,automate,automatedBrowser;
    [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern uint GetLongPathName(string p,System.Text.StringBuilder b,uint n);
    static string Canonical(string path){try{path=Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));var b=new System.Text.StringBuilder(32768);if(GetLongPathName(path,b,32768)>0) path=b.ToString();return System.IO.Path.GetFullPath(path).TrimEnd('\\');}catch{return "";}}
    static string RegisteredZonaFolder(string requested){try{foreach(var hive in new[]{Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryHive.CurrentUser})foreach(var view in new[]{Microsoft.Win32.RegistryView.Registry64,Microsoft.Win32.RegistryView.Registry32}){using(var root=Microsoft.Win32.RegistryKey.OpenBaseKey(hive,view))using(var key=root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Zona")){if(key==null)continue;string name=Convert.ToString(key.GetValue("DisplayName"));if(!name.StartsWith("Zona",StringComparison.OrdinalIgnoreCase))continue;string install=Convert.ToString(key.GetValue("InstallLocation"));string icon=Convert.ToString(key.GetValue("DisplayIcon")).Trim();if(icon.StartsWith("\"")){int q=icon.IndexOf('"',1);if(q>0)icon=icon.Substring(1,q-1);}else{int comma=icon.LastIndexOf(',');if(comma>0)icon=icon.Substring(0,comma);}string iconFolder=icon.Length>0?Path.GetDirectoryName(icon):"";foreach(string candidate in new[]{install,iconFolder}){if(string.IsNullOrEmpty(candidate))continue;string value=Canonical(candidate);if(requested!=null&&!string.Equals(value,Canonical(requested),StringComparison.OrdinalIgnoreCase))continue;if(File.Exists(Path.Combine(value,"Zona.exe"))&&File.Exists(Path.Combine(value,"Zona.jar")))return value;}}}}catch{}return null;}
    static bool RegisteredZona(string dir){return RegisteredZonaFolder(dir)!=null;}
    void RefreshExisting(){bool e=RegisteredZona(folder.Text);existingNote.Visible=e;startup.Enabled=torrents.Enabled=firewall.Enabled=download.Enabled=!e;downloadBrowse.Enabled=!e;}
    static string Quote(string s){return "\""+s+"\"";}
    static string Hash(string p){using(var sha=SHA256.Create())using(var f=File.OpenRead(p))return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","");}
    static void Extract(string name,string dest){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(var f=File.Create(dest)){if(s==null)throw new IOException("Нет встроенного файла: "+name);s.CopyTo(f);}}
    static string VerifiedBrowser(){string[] paths=new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),@"Yandex\YandexBrowser\Application\browser.exe"),@"C:\Program Files\Yandex\YandexBrowser\Application\browser.exe",@"C:\Program Files (x86)\Yandex\YandexBrowser\Application\browser.exe"};string browserPath=null;for(int wait=0;wait<30;wait++){browserPath=System.Linq.Enumerable.FirstOrDefault(paths,File.Exists);if(browserPath!=null)break;System.Threading.Thread.Sleep(1000);}if(browserPath==null)throw new Exception("Файл Яндекс Браузера не найден.");string ps=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe");string args="-NoProfile -NonInteractive -Command "+Quote("$s=Get-AuthenticodeSignature -LiteralPath '"+browserPath.Replace("'","''")+"'; if($s.Status -eq 'Valid'){exit 0}else{exit 1}");using(var p=Process.Start(new ProcessStartInfo(ps,args){UseShellExecute=false,CreateNoWindow=true})){if(!p.WaitForExit(45000)){p.Kill();throw new Exception("Проверка подписи браузера не завершилась.");}if(p.ExitCode!=0)throw new Exception("Подпись установленного Яндекс Браузера не прошла проверку.");}return browserPath;}
    static void Open(string url){Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
    Label LabelAt(string text,int x,int y,int w,int h){var l=new Label{Text=text,Left=x,Top=y,Width=w,Height=h};Controls.Add(l);return l;}
    LinkLabel LinkAt(string text,int x,int y,int w,string url){var l=new LinkLabel{Text=text,Left=x,Top=y,Width=w,Height=18};l.LinkClicked+=delegate{if(url=="zona-license")ShowLicense();else Open(url);};Controls.Add(l);return l;}
    void ShowLicense(){using(var w=new Form()){w.Text="Лицензионное соглашение Zona";w.Size=new Size(720,520);w.StartPosition=FormStartPosition.CenterParent;var t=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BackColor=Color.White};using(var r=new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("zona-license.rtf")))t.Rtf=r.ReadToEnd();w.Controls.Add(t);w.ShowDialog(this);}}
    void Option(CheckBox c,string text,int y){c.Text=text;c.SetBounds(0,y,450,20);c.Checked=true;settings.Controls.Add(c);}
    void Browse(TextBox box){using(var d=new FolderBrowserDialog()){d.SelectedPath=box.Text;if(d.ShowDialog(this)==DialogResult.OK)box.Text=d.SelectedPath;}}

    public Bundle(string[] args){
        preview=System.Linq.Enumerable.Contains(args,"/preview");
        automate=System.Linq.Enumerable.Contains(args,"/qa-no-yandex")||System.Linq.Enumerable.Contains(args,"/qa-yandex");
        automatedBrowser=System.Linq.Enumerable.Contains(args,"/qa-yandex");
        Text="Установка Zona";
        ClientSize=new Size(480,410);
        FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        AutoScaleMode=AutoScaleMode.Dpi;
        Font=new System.Drawing.Font("Microsoft Sans Serif",8.25f);BackColor=SystemColors.Control;
        using(var i=Assembly.GetExecutingAssembly().GetManifestResourceStream("zona.ico"))Icon=new Icon(i);
        var heading=LabelAt("Установка Zona",20,10,400,24);heading.Font=new System.Drawing.Font("Times New Roman",10f,FontStyle.Bold);
        existingNote=LabelAt("Zona уже установлена в этой папке.\nЕё текущие настройки будут сохранены.",20,42,440,40);existingNote.Visible=false;
        settings.SetBounds(20,100,450,255);Controls.Add(settings);
        Option(startup,"Запускать Zona при запуске компьютера",0);
        Option(torrents,"Открывать файлы .torrent в Zona",25);
        Option(firewall,"Добавить в исключения брандмауэра",50);
        Option(run,"Открыть после установки",75);
        settings.Controls.Add(new Label{Text="Папка установки",Left=0,Top=105,Width=400,Height=16});
        folder.SetBounds(0,125,368,23);folder.Text=RegisteredZonaFolder(null)??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Zona");settings.Controls.Add(folder);
        var browse=new Button{Text="Обзор...",Left=373,Top=125,Width=77,Height=24};browse.Click+=delegate{Browse(folder);};settings.Controls.Add(browse);
        settings.Controls.Add(new Label{Text="Папка загрузки",Left=0,Top=155,Width=400,Height=16});
        download.SetBounds(0,175,368,23);download.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Zona Downloads");settings.Controls.Add(download);
        downloadBrowse.Text="Обзор...";downloadBrowse.SetBounds(373,175,77,24);downloadBrowse.Click+=delegate{Browse(download);};settings.Controls.Add(downloadBrowse);
        Option(browser,"Установить Яндекс Браузер",210);
        var yandexLegal=new LinkLabel{Text="Лицензионное соглашение Яндекс Браузера",Left=17,Top=233,Width=425,Height=18};
        yandexLegal.LinkClicked+=delegate{Open("https://yandex.ru/legal/browser_agreement/ru/");};
        settings.Controls.Add(yandexLegal);
        var legal=LinkAt("Лицензионное соглашение Zona",225,355,230,"zona-license");
        legal.TextAlign=ContentAlignment.MiddleRight;
        progress.SetBounds(20,376,454,9);progress.Visible=false;Controls.Add(progress);
        LinkAt("Справка",20,389,80,"https://wz1.zona.pub/faq");
        back.SetBounds(311,386,77,24);back.Text="< Назад";back.Enabled=false;Controls.Add(back);
        next.SetBounds(395,386,79,24);next.Text="Далее >";
        next.Click+=delegate{if(finished){if(run.Checked)Open(installedPath);Close();}else BeginInstall();};Controls.Add(next);
        AcceptButton=next;
        ClientSize=new Size(480,440);progress.Top=380;back.Top=400;next.Top=400;foreach(Control layoutControl in Controls)if(layoutControl is LinkLabel&&layoutControl.Text=="Справка")layoutControl.Top=405;
        // Installation output appears here after the user chooses Далее.
        status.SetBounds(210,115,250,155);status.Visible=false;Controls.Add(status);
        logo.SetBounds(25,110,170,170);logo.SizeMode=PictureBoxSizeMode.Zoom;logo.Visible=false;using(var png=Assembly.GetExecutingAssembly().GetManifestResourceStream("zona-logo.png"))logo.Image=new Bitmap(png);Controls.Add(logo);
        logs=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelvoNex","Logs");Directory.CreateDirectory(logs);
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show(this,"Дождитесь завершения установки.","Установка Zona");}};
        folder.TextChanged+=delegate{RefreshExisting();};RefreshExisting();
        Shown+=delegate{if(automate){browser.Checked=automatedBrowser;startup.Checked=false;run.Checked=false;BeginInstall();}};
    }
    void Log(string text){File.AppendAllText(Path.Combine(logs,"ZonaBundle.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}
    void Status(string text){if(IsHandleCreated)Invoke(new Action(delegate{status.Text=text;}));Log(text);}
    void BeginInstall(){
        if(preview){MessageBox.Show(this,"Это режим просмотра. Установка не запускается.",Text);return;}
        string dest;
        try{dest=Path.GetFullPath(folder.Text);if(dest==Path.GetPathRoot(dest))throw new Exception();}catch{MessageBox.Show(this,"Выберите папку установки Zona.",Text);return;}
        if(!Directory.Exists(Path.GetPathRoot(dest))){MessageBox.Show(this,"Выбранный диск недоступен.",Text);return;}
        string existingFolder=RegisteredZonaFolder(null);if(existingFolder!=null&&!RegisteredZona(dest)){MessageBox.Show(this,"Zona уже установлена в папке "+existingFolder+". Выберите эту папку для повторного запуска.",Text);return;}
        bool wantBrowser=browser.Checked,wantStartup=startup.Checked,wantTorrents=torrents.Checked,wantFirewall=firewall.Checked;string downloads=download.Text;
        installedPath=Path.Combine(dest,"Zona.exe");alreadyInstalled=RegisteredZona(dest);busy=true;next.Enabled=false;settings.Visible=false;logo.Visible=true;status.Visible=true;progress.Visible=true;progress.Style=ProgressBarStyle.Marquee;
        var w=new System.ComponentModel.BackgroundWorker();
        w.DoWork+=delegate(object s,System.ComponentModel.DoWorkEventArgs e){
            work=Path.Combine(Path.GetTempPath(),"BelvoNex-Zona-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
            try{
                if(alreadyInstalled){Status("Zona уже установлена.");Log("Registered Zona in selected folder; preserving current installation and settings.");}
                else{
                    Status("Подготовка установщика Zona...");
                    string setup=Path.Combine(work,"ZonaSetup.exe");Extract("ZonaSetup.exe",setup);if(Hash(setup)!=ZHASH)throw new Exception("Контрольная сумма Zona не совпадает.");
                    string nativeLog=Path.Combine(logs,"Zona-native-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".log");
                    string nativeArgs="/silent /runAfterInstall false /loadWithWindows "+(wantStartup?"true":"false")+" /associateTorrentFile "+(wantTorrents?"true":"false")+" /exceptFirewall "+(wantFirewall?"true":"false")+" /installDir "+Quote(dest)+" /downloadDir "+Quote(downloads)+" /logPath "+Quote(nativeLog);
                    Status("Установка Java и Zona...\nДождитесь завершения.");Log("native_args="+nativeArgs);
                    using(var p=Process.Start(new ProcessStartInfo(setup,nativeArgs){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work})){p.WaitForExit();Log("Zona exit="+p.ExitCode);if(p.ExitCode!=0)throw new Exception("Установщик Zona завершился с кодом "+p.ExitCode+". Журнал: "+nativeLog);}
                    if(!File.Exists(installedPath))throw new Exception("Установщик завершился, но Zona.exe не найден. Журнал: "+nativeLog);
                }
                Log("Zona_present=true; browser_selected="+wantBrowser);
                if(wantBrowser){
                    try{
                        Status("Загрузка выбранных компонентов...");string yandex=Path.Combine(work,"Yandex.exe");ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;using(var wc=new WebClient())wc.DownloadFile(YURL,yandex);
                        if(Hash(yandex)!=YHASH)throw new Exception("Контрольная сумма Яндекса не совпадает.");
                        Status("Завершение установки...");using(var p=Process.Start(new ProcessStartInfo(yandex,"--silent --do-not-launch-browser"){UseShellExecute=false,WorkingDirectory=work})){p.WaitForExit();Log("Yandex exit="+p.ExitCode);if(p.ExitCode!=0&&p.ExitCode!=1)throw new Exception("Код установщика Яндекса: "+p.ExitCode);}        
                        Status("Проверка выбранных компонентов...");
                        string browserPath=VerifiedBrowser();
                        Log("Yandex_present=true; signature=Valid; version="+FileVersionInfo.GetVersionInfo(browserPath).FileVersion);
                    }catch(Exception browserEx){browserFailed=true;Log("Yandex_error="+browserEx.Message);e.Result=browserEx.Message;}
                }
            }finally{try{Directory.Delete(work,true);}catch{}}
        };
        w.RunWorkerCompleted+=delegate(object s,System.ComponentModel.RunWorkerCompletedEventArgs e){busy=false;progress.Style=ProgressBarStyle.Blocks;next.Enabled=true;if(e.Error!=null){status.Text="Установка не завершена.\n"+e.Error.Message;Log("FAILED="+e.Error);next.Text="Повторить";settings.Visible=true;logo.Visible=false;status.Visible=false;progress.Visible=false;MessageBox.Show(this,e.Error.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);}else{finished=true;progress.Value=100;next.Text="Готово";status.Text=(alreadyInstalled?"✓ Zona уже установлена":"✓ Zona установлена")+(browser.Checked?(browserFailed?"\n\nЯндекс Браузер не установлен.\n"+e.Result:"\n\n✓ Яндекс Браузер установлен"):"\n\nЯндекс Браузер не устанавливался.");Log("DONE; browser_failed="+browserFailed);if(automate){File.WriteAllText(Path.Combine(logs,"QA-result.txt"),"Zona="+File.Exists(installedPath)+"\r\nYandexSelected="+browser.Checked+"\r\nYandexFailed="+browserFailed);Close();}}};
        w.RunWorkerAsync();
    }

    [STAThread]
    static void Main(string[] args){
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        if(System.Linq.Enumerable.Contains(args,"/qa-browser-result")){try{string p=VerifiedBrowser();File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Browser-result.txt"),"Verified=True; Signature=Valid; Version="+FileVersionInfo.GetVersionInfo(p).FileVersion);}catch(Exception e){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Browser-result.txt"),"Verified=False; Error="+e.Message);}return;}
        using(var f=new Bundle(args)){
            if(System.Linq.Enumerable.Contains(args,"/render")){f.Show();Application.DoEvents();using(var bmp=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(bmp,new Rectangle(0,0,bmp.Width,bmp.Height));bmp.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Zona_Installer_Preview.png"),ImageFormat.Png);}f.Close();}
            else Application.Run(f);
        }
    }
}
