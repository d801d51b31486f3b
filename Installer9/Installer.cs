/*
 * Installs the application for the current user, either from the window or silently when /quiet is
 * passed. Install refuses to run while a named server mutex exists, and it holds a second named
 * mutex for the whole run. It extracts the embedded zip into a unique staging folder next to the
 * target and checks that two required executables are present. It then moves any existing install
 * into a timestamped backup, moves staging into place, and creates the desktop and Start-menu
 * shortcuts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

class Installer : Form {
    /// <summary>
    /// Staging folders are named from this path, so they sit in the same parent folder as the
    /// install.
    /// </summary>
    static readonly string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenverioSimulator");
    readonly Button install = new Button{Text="Installer Urban Rotor", Dock=DockStyle.Bottom,Height=48,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(54,108,71),ForeColor=Color.White};
    readonly Label status= new Label{Dock=DockStyle.Fill,ForeColor=Color.FromArgb(93,112,100),Font=new Font("Segoe UI",10),Padding=new Padding(0,14,0,0)};
    readonly CheckBox launch= new CheckBox{Text="Ouvrir le simulateur après l’installation",Checked=true,Dock=DockStyle.Bottom,Height=43,ForeColor=Color.FromArgb(35,51,46)};
    /// <summary>
    /// running stops the window from closing while Install works; installed turns the next button
    /// click into Close.
    /// </summary>
    bool running,installed;
    public Installer(){Text="Installer Urban Rotor";ClientSize=new Size(610,380);MinimumSize=Size;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(245,246,242);Padding=new Padding(30);var title=new Label{Text="URBAN ROTOR",Dock=DockStyle.Top,Height=43,ForeColor=Color.FromArgb(35,51,46),Font=new Font("Segoe UI",18,FontStyle.Bold)};var sub=new Label{Text="Hors ligne · Client en ligne · Hébergement · Tous les postes",Dock=DockStyle.Top,Height=48,ForeColor=Color.FromArgb(54,108,71),Font=new Font("Segoe UI",10)};
// Install runs through Task.Run, so the window stays responsive. On failure, installed stays false
// and the button reads "Réessayer", so the next click runs the whole install again. The
// fill-docked status label is added first, so it takes whatever space the later top and bottom
// controls leave.
status.Text="Une application avec son moteur de vol et ses bibliothèques.\n\nInstallation pour votre compte, sans outils de développement.\nVos réglages personnels sont conservés.\n\nDossier : "+target;Controls.Add(status);Controls.Add(launch);Controls.Add(install);Controls.Add(sub);Controls.Add(title);install.Click+=async(s,e)=>{if(installed){Close();return;}running=true;install.Enabled=false;launch.Enabled=false;try{status.Text="Installation des composants du simulateur…";await Task.Run(()=>Install());status.Text="Installation terminée.\n\nLe raccourci Urban Rotor est sur votre Bureau.\nAu démarrage, choisissez votre poste dans l’application.";installed=true;install.Text="Fermer";if(launch.Checked)Process.Start(new ProcessStartInfo(Path.Combine(target,"Urban Rotor.exe")){UseShellExecute=true});}catch(Exception ex){status.Text="L’installation n’a pas pu terminer.\n\n"+ex.Message;install.Text="Réessayer";}finally{running=false;install.Enabled=true;launch.Enabled=true;}};FormClosing+=(s,e)=>{if(running)e.Cancel=true;};}
    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object, using late binding. The working
    /// directory is the executable's folder and the icon is its first icon (index 0). The finally
    /// block releases both COM objects even when Save throws.
    /// </summary>
    static void Shortcut(string file,string executable){var shell=Type.GetTypeFromProgID("WScript.Shell");var shellObject=Activator.CreateInstance(shell);object shortcutObject=null;try{shortcutObject=shell.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shellObject,new object[]{file});var shortcut=shortcutObject.GetType();shortcut.InvokeMember("TargetPath",BindingFlags.SetProperty,null,shortcutObject,new object[]{executable});shortcut.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,shortcutObject,new object[]{Path.GetDirectoryName(executable)});shortcut.InvokeMember("IconLocation",BindingFlags.SetProperty,null,shortcutObject,new object[]{executable+",0"});shortcut.InvokeMember("Description",BindingFlags.SetProperty,null,shortcutObject,new object[]{"Tous les postes du simulateur Urban Rotor"});shortcut.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcutObject,null);}finally{if(shortcutObject!=null)Marshal.FinalReleaseComObject(shortcutObject);Marshal.FinalReleaseComObject(shellObject);}}
    static void Install(){
        // OpenExisting succeeds only if the server mutex exists, and in that case the using body
        // throws. The catch handles only the not-found case, so the InvalidOperationException
        // still reaches the caller.
        try{using(Mutex.OpenExisting(@"Local\UrbanRotorServer9")) throw new InvalidOperationException("Arrêtez le serveur Urban Rotor avant la mise à jour, puis relancez cet installateur. Vos réglages seront conservés.");}catch(WaitHandleCannotBeOpenedException){}
        // WaitOne(0) tries once without blocking. An abandoned mutex counts as acquired. The throw
        // comes before the try, so ReleaseMutex runs only when the mutex is actually owned.
        using(var mutex=new Mutex(false,@"Local\FenverioSimulator9",out bool created)){bool owned;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new Exception("Fermez la fenêtre Urban Rotor, puis relancez l’installation.");
        try{
            // The random suffix keeps staging folders from colliding. backup and moved control the
            // rollback: if a step before the swap throws, the backup is moved back into place. If
            // the target already exists again, nothing is moved back.
            var staging=target+".installing-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(staging);string backup=null;bool moved=false;
            try{
                using(var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("FenverioPayload")){if(payload==null)throw new Exception("Le paquet intégré est absent.");using(var zip=new ZipArchive(payload,ZipArchiveMode.Read)){
                    // Each entry must resolve inside the staging folder. For example, an entry
                    // named "../x" resolves outside it and aborts the install. Entries ending in
                    // "/" become directories. ExtractToFile does not overwrite, so a repeated
                    // entry name throws.
                    foreach(var item in zip.Entries){var destination=Path.GetFullPath(Path.Combine(staging,item.FullName));if(!destination.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Chemin de paquet incorrect.");if(item.FullName.EndsWith("/"))Directory.CreateDirectory(destination);else{Directory.CreateDirectory(Path.GetDirectoryName(destination));item.ExtractToFile(destination);}}
                }}
                // These files are checked before the existing install is touched.
                if(!File.Exists(Path.Combine(staging,"Urban Rotor.exe"))||!File.Exists(Path.Combine(staging,"resources","engine","bin","arducopter.exe")))throw new Exception("Le simulateur intégré est incomplet.");
                // The backup name includes the time plus six random hex characters, so two
                // installs in the same second get different backup folders. Earlier backups are
                // never deleted here.
                if(Directory.Exists(target)){var old=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenverioSimulator","Previous");Directory.CreateDirectory(old);backup=Path.Combine(old,"Application-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));Directory.Move(target,backup);}
                // Once moved is set, later failures (shortcuts, note file) no longer restore the
                // backup. The new install stays, and the exception still propagates.
                Directory.Move(staging,target);moved=true;
                var exe=Path.Combine(target,"Urban Rotor.exe");var desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);Shortcut(Path.Combine(desktop,"Urban Rotor.lnk"),exe);var startMenu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Urban Rotor");Directory.CreateDirectory(startMenu);Shortcut(Path.Combine(startMenu,"Urban Rotor.lnk"),exe);
                File.WriteAllText(Path.Combine(target,"installation.txt"),"Urban Rotor9\r\nInstallé pour ce compte : "+DateTime.Now.ToString("s")+"\r\nRéglages séparés dans LocalAppData/FenverioSimulator.\r\n");
            }catch{if(!moved&&backup!=null&&Directory.Exists(backup)&&!Directory.Exists(target))Directory.Move(backup,target);throw;}finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
        }finally{mutex.ReleaseMutex();}}
    }
    [STAThread]static int Main(string[] args){
        // Silent mode returns exit code 0 on success, or writes the error message to stderr and
        // returns 1.
        if(args.Contains("/quiet")){try{Install();return 0;}catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}}
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Installer());return 0;
    }
}
