/*
 * Shows a fixed-size window that runs a PowerShell update script in the background, turns each
 * line the script prints into status text and progress, and enables the play button only after the
 * script exits with code 0. UpdateClient starts the script and sends its output to OnLine, which
 * moves each line onto the UI thread, and the Exited handler then sets the final state. The busy
 * flag is shared by these handlers and the closing check, so a second run cannot start and the
 * window cannot close mid-update. Main allows one launcher per folder and has hidden preview and
 * smoke-test modes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
internal class Launcher : Form
{
    /// <summary>
    /// Main sets this before the form is built; when it is true the Shown handler skips the update,
    /// so the form can be drawn to an image without starting the script.
    /// </summary>
    static bool preview;
    readonly string root;
    readonly Button play, retry, site;
    readonly Label status, detail;
    readonly ProgressBar progress;
    Image artwork;
    Process updater;
    /// <summary>
    /// Set at the start of UpdateClient and cleared by the exit handler or a start failure; while
    /// it is set, retry clicks return early and closing is cancelled.
    /// </summary>
    bool busy;
    /// <summary>
    /// Counts download lines during one run; a count of zero at exit selects the already-up-to-date
    /// message.
    /// </summary>
    int downloads;
    Launcher()
    {
        root=Path.GetDirectoryName(Application.ExecutablePath);
        play=new Button(); retry=new Button(); site=new Button();
        Text="Lorrovio-co | Atualizador"; ClientSize=new Size(760,535); FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.FromArgb(15,18,25); ForeColor=Color.White; Font=new Font("Segoe UI",10f); DoubleBuffered=true;
        using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("art.bmp")) artwork=new Bitmap(s);
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        status=new Label(){Bounds=new Rectangle(24,391,710,28),ForeColor=Color.FromArgb(239,204,132),Text="Preparando atualizacao...",Font=new Font("Segoe UI",11,FontStyle.Bold)};
        detail=new Label(){Bounds=new Rectangle(24,420,710,25),ForeColor=Color.FromArgb(171,183,200),Text="Verificacao de arquivos e reparo automatico"};
        progress=new ProgressBar(){Bounds=new Rectangle(24,454,710,8),Style=ProgressBarStyle.Marquee};
        Style(retry,"ATUALIZAR",24,479,150); Style(site,"SITE / AJUDA",187,479,170); Style(play,"JOGAR",544,479,190); play.Enabled=false;
        retry.Click+=(s,e)=>UpdateClient();
        site.Click+=(s,e)=>Process.Start(new ProcessStartInfo("https://203.0.113.10"){UseShellExecute=true});
        play.Click+=(s,e)=>{try{Process.Start(new ProcessStartInfo(Path.Combine(root,"Conquer.exe")){WorkingDirectory=root,UseShellExecute=true}); Close();}catch(Exception ex){MessageBox.Show(ex.Message,"Nao foi possivel abrir o jogo",MessageBoxButtons.OK,MessageBoxIcon.Error);}};
        Controls.AddRange(new Control[]{status,detail,progress,retry,site,play});
        Shown+=(s,e)=>{ if(!preview) UpdateClient(); };
        FormClosing+=(s,e)=>{ if(busy){e.Cancel=true; MessageBox.Show("Aguarde terminar a atualizacao antes de fechar.","Lorrovio-co");} };
    }
    void Style(Button b,string text,int x,int y,int width)
    {
        b.Text=text; b.SetBounds(x,y,width,38); b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderColor=Color.FromArgb(190,148,70); b.BackColor=Color.FromArgb(54,37,25); b.ForeColor=Color.FromArgb(250,221,159); b.Font=new Font("Segoe UI",10,FontStyle.Bold); b.Cursor=Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        g.DrawImage(artwork,new Rectangle(24,62,710,315));
        using(var brush=new LinearGradientBrush(new Rectangle(24,62,710,315),Color.FromArgb(10,0,0,0),Color.FromArgb(125,0,0,0),90f)) g.FillRectangle(brush,24,62,710,315);
        using(var pen=new Pen(Color.FromArgb(188,150,77),2)) g.DrawRectangle(pen,23,61,711,316);
        using(var title=new Font("Segoe UI",21,FontStyle.Bold)) using(var ink=new SolidBrush(Color.FromArgb(244,207,136))) g.DrawString("LORROVIO-CO",title,ink,21,14);
        using(var small=new Font("Segoe UI",9)) using(var grey=new SolidBrush(Color.FromArgb(171,183,200))) g.DrawString("CLIENTE 5517  /  ATUALIZACOES AUTOMATICAS",small,grey,384,31);
    }
    void OnLine(string line)
    {
        // Output events pass null when a stream closes; those lines, and lines that arrive after
        // the form is disposed, are dropped before BeginInvoke.
        if(string.IsNullOrWhiteSpace(line)||IsDisposed)return;
        BeginInvoke(new Action(()=>{
            if(line.StartsWith("Verificando: ")){
                status.Text="Verificando arquivos do cliente...";
                // The 13-character prefix is cut off and the rest is split on '/'; for
                // "Verificando: 37/200" the bar becomes 37*100/200 = 18, capped at 99 so that only
                // a successful exit fills it. Text that is not of the form count/total only
                // updates the labels.
                string[] parts=line.Substring(13).Split('/');
                int done,total; if(parts.Length==2&&int.TryParse(parts[0],out done)&&int.TryParse(parts[1],out total)&&total>0){progress.Style=ProgressBarStyle.Continuous;progress.Value=Math.Min(99,done*100/total);}
                detail.Text=line;
            }else if(line.StartsWith("Baixando ")){
                downloads++; status.Text="Baixando correcoes..."; detail.Text=line.Substring(9);
            }else if(line.StartsWith("Progresso: ")){
                string[] parts=line.Substring(11).Split('/');
                int done,total; if(parts.Length==2&&int.TryParse(parts[0],out done)&&int.TryParse(parts[1],out total)&&total>0){progress.Style=ProgressBarStyle.Continuous;progress.Value=Math.Min(99,done*100/total);}
            }else if(line.StartsWith("Nao foi possivel")){
                // The exit handler looks for this prefix in the detail text and keeps the script's
                // own failure message.
                status.Text="Atualizacao interrompida"; detail.Text=line;
            }else detail.Text=line;
        }));
    }
    void UpdateClient()
    {
        // Re-entry guard; downloads is reset so the final message reflects only this run.
        if(busy)return; busy=true; downloads=0; play.Enabled=false; retry.Enabled=false;
        status.Text="Verificando atualizacoes..."; detail.Text="Conferindo assinatura e integridade dos arquivos"; progress.Style=ProgressBarStyle.Marquee;
        try{
            string script=Path.Combine(root,"Atualizar.ps1");
            // The script is written from the embedded resource only when it is absent, so a file
            // already in the folder runs as it stands.
            if(!File.Exists(script)){
                using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.ps1"))
                using(FileStream target=File.Create(script)) source.CopyTo(target);
            }
            string powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),@"System32\WindowsPowerShell\v1.0\powershell.exe");
            // Any earlier process object is disposed first. Both streams are redirected and
            // decoded as UTF-8 so they reach OnLine line by line, and the script also receives
            // this process's id.
            if(updater!=null)updater.Dispose(); updater=new Process(); updater.StartInfo=new ProcessStartInfo(powershell,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\" -NoLaunch -LauncherPid "+Process.GetCurrentProcess().Id){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
            updater.OutputDataReceived+=(s,e)=>OnLine(e.Data); updater.ErrorDataReceived+=(s,e)=>OnLine(e.Data);
            // Exited fires off the UI thread, so the exit code is read there and the UI is updated
            // through BeginInvoke, once WaitForExit has let the last output lines through OnLine.
            // On failure, a "Nao foi possivel" message from the script is kept rather than replaced.
            updater.EnableRaisingEvents=true; updater.Exited+=(s,e)=>{updater.WaitForExit();int code=updater.ExitCode; BeginInvoke(new Action(()=>{busy=false;retry.Enabled=true;progress.Style=ProgressBarStyle.Continuous;progress.Value=code==0?100:0;play.Enabled=code==0;if(code==0){status.Text="Pronto para jogar";detail.Text=downloads==0?"Seu cliente ja esta atualizado.":"Correcoes instaladas. Clique em JOGAR.";}else{status.Text="Nao foi possivel concluir a atualizacao";if(detail.Text.IndexOf("Nao foi possivel")<0){detail.Text="Verifique a conexao, feche o jogo e clique em ATUALIZAR.";}}}));};
            updater.Start(); updater.BeginOutputReadLine(); updater.BeginErrorReadLine();
        }catch(Exception ex){ busy=false; retry.Enabled=true; status.Text="Nao foi possivel iniciar"; detail.Text=ex.Message;}
    }
    [STAThread] static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        string id;
        // The id is the hex SHA-256 of the executable's folder in upper case, so paths that differ
        // only in letter case share one mutex.
        using(var sha=SHA256.Create()) id=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetDirectoryName(Application.ExecutablePath).ToUpperInvariant()))).Replace("-","");
        bool createdNew;
        // The using block keeps the mutex owned until Application.Run returns, so a second launch
        // from the same folder shows a message and quits.
        using(Mutex mutex=new Mutex(true,@"Local\LorrovioLauncher_"+id,out createdNew)){
            if(!createdNew){MessageBox.Show("O atualizador ja esta aberto nesta pasta. Use a janela que esta atualizando o jogo.","Lorrovio-co");return;}
            preview=args.Length==2&&args[0]=="--preview";
            var form=new Launcher();
            // The form is shown fully transparent, drawn into a bitmap of its own size and saved
            // as PNG to the second argument, and the process then exits before Application.Run.
            if(preview){form.Opacity=0;form.Show();Application.DoEvents();form.PerformLayout();using(Bitmap image=new Bitmap(form.Width,form.Height))
            {form.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(args[1],ImageFormat.Png);}
            Environment.Exit(0);}
            // Polls every 500 ms. After at least two ticks, once no update is running, it writes
            // PASS or FAIL with the detail text and exits with 0 or 1; after 120 ticks, about a
            // minute, it writes a timeout failure.
            if(args.Length==2&&args[0]=="--smoke"){form.Opacity=0;var timer=new System.Windows.Forms.Timer();timer.Interval=500;int ticks=0;timer.Tick+=(s,e)=>{ticks++;if(!form.busy&&ticks>1){File.WriteAllText(args[1],form.play.Enabled?"PASS hidden GUI updater":"FAIL "+form.detail.Text);Environment.Exit(form.play.Enabled?0:1);}if(ticks>120){File.WriteAllText(args[1],"FAIL timeout");Environment.Exit(1);}};timer.Start();}
            Application.Run(form);
        }
    }
}
