/*
 * A borderless, custom-painted Windows Forms wizard that installs or upgrades an Illustrator CEP
 * extension and then shows an animated guide to the menu path that opens it. The integer page
 * field drives everything: event handlers change page and call Render, which shows, hides and
 * relabels the controls for that page and repaints. The install runs on a BackgroundWorker whose
 * status strings flow into installStatus, and its completion moves the wizard to the success or
 * failure page. When a plan is supplied to the constructor, the wizard is in preview mode: plan
 * detection, installation and version restore are skipped. MenuPathGuide is a separate control
 * whose timer steps a highlight across three menu boxes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class InstallerWizard : Form
{
    private readonly Label title = new Label();
    private readonly Label version = new Label();
    private readonly Label body = new Label();
    private readonly TextBox details = new TextBox();
    private readonly MenuPathGuide menuPath = new MenuPathGuide();
    private readonly GlassCheckBox backup = new GlassCheckBox();
    private readonly GlassButton choosePath = new GlassButton(false);
    private readonly GlassButton back = new GlassButton(false);
    private readonly GlassButton next = new GlassButton(true);
    private readonly GlassButton cancel = new GlassButton(false);
    private readonly GlassButton close = new GlassButton(false);
    private readonly GlassButton openBackups = new GlassButton(false);
    private readonly GlassButton restoreBackup = new GlassButton(false);
    private readonly ProgressBar installProgress = new ProgressBar();
    private readonly Label installStatus = new Label();
    /// <summary>
    /// Page codes: 0 introduction, 1 confirmation, 2 completed, 3 failure, 4 installing; Render
    /// treats any value it does not match explicitly as the failure page.
    /// </summary>
    private int page;
    /// <summary>
    /// Null or empty means the detected target root is used; it is set only after
    /// Installer.ValidateExtensionRoot accepts a folder, and it is passed both to plan detection
    /// and to Install.
    /// </summary>
    private string customExtensionRoot;
    /// <summary>
    /// Message shown in the details box on page 2 or in the body text on page 3; filled from the
    /// install result or from an exception message.
    /// </summary>
    private string completionDetails;
    /// <summary>
    /// Non-null only in preview mode; when set, the plan is never re-detected and Install is never
    /// called.
    /// </summary>
    private readonly Installer.InstallPlan previewPlan;
    private Installer.InstallPlan plan;
    private readonly string targetVersion;

    public InstallerWizard() : this(null, Installer.GetBundledVersion())
    {
    }

    internal InstallerWizard(Installer.InstallPlan suppliedPlan, string suppliedVersion)
    {
        previewPlan = suppliedPlan;
        targetVersion = suppliedVersion;
        // Without a supplied plan, the target is detected immediately so the first Render has a
        // plan to describe.
        plan = suppliedPlan ?? Installer.DetectInstallPlan(null);
        Text = "织序 KnotColor 安装向导";
        ClientSize = new Size(840, 650);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(18, 14, 27); Font = new Font("Microsoft YaHei UI", 10F); ForeColor = Ink;
        DoubleBuffered = true;
        title.SetBounds(54, 132, 716, 46); title.Font = new Font("Microsoft YaHei UI", 23F, FontStyle.Bold);
        version.SetBounds(56, 198, 716, 36); version.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold); version.ForeColor = Color.FromArgb(199,179,255);
        body.SetBounds(56, 260, 716, 178); body.Font = new Font("Microsoft YaHei UI", 10F); body.ForeColor = Muted;
        foreach(Label label in new[]{title,version,body}){label.BackColor=Color.Transparent;label.AutoSize=false;}
        details.SetBounds(56, 256, 716, 154);
        details.Multiline = true;
        details.ReadOnly = true;
        details.BorderStyle = BorderStyle.None;
        details.ScrollBars = ScrollBars.Vertical;
        details.TabStop = false;
        details.HideSelection = true;
        details.BackColor = Color.FromArgb(31, 25, 44);
        details.ForeColor = Muted;
        details.Font = Font;
        menuPath.SetBounds(56, 418, 716, 104); menuPath.Visible=false;
        backup.SetBounds(56, 468, 710, 30); backup.BackColor=Color.Transparent; backup.ForeColor=Ink; backup.Text = "备份 Illustrator 设置（快捷键、工作区与首选项）"; backup.Checked = true;
        choosePath.SetBounds(56, 464, 256, 36); choosePath.Text = "高级：选择 CEP 扩展目录"; choosePath.Click += ChoosePath;
        // From the failure page, Back returns to confirmation rather than to page 2; otherwise it
        // steps back and clamps at 0. Because Back is visible only on pages 1 and 3, it moves
        // either 1 to 0 or 3 to 1.
        back.SetBounds(386, 564, 108, 44); back.Text = "上一步"; back.Click += delegate { page=page==3?1:Math.Max(0,page-1); Render(); };
        next.SetBounds(508, 564, 164, 44); next.Text = "下一步"; next.Click += Next;
        cancel.SetBounds(686, 564, 124, 44); cancel.Text = "取消"; cancel.Click += delegate { Close(); };
        close.SetBounds(774, 26, 36, 32); close.Text="×"; close.AccessibleName="关闭安装器"; close.Click += delegate { Close(); };
        // Opens the backup folder through the shell, and only when that folder already exists.
        openBackups.SetBounds(32,570,132,32); openBackups.Text="打开备份位置"; openBackups.Click += delegate { if(Directory.Exists(Installer.BackupRoot))Process.Start(new ProcessStartInfo{FileName=Installer.BackupRoot,UseShellExecute=true});else MessageBox.Show("尚无旧插件备份。","KnotColor"); };
        restoreBackup.SetBounds(176,570,160,32); restoreBackup.Text="恢复上一次版本"; restoreBackup.Click += delegate {
            if(previewPlan!=null)return;
            if(Process.GetProcessesByName("Illustrator").Length>0){MessageBox.Show("请先保存工作并退出 Illustrator。","KnotColor");return;}
            if(MessageBox.Show("恢复当前安装位置的上一次版本？当前版本也会先备份，不会清理历史备份。旧版可能缺少最新安全修复，仅建议用于排障。","KnotColor 恢复",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            // Pending recovery runs first; only when it reports zero recovered items is the
            // previous version restored into the extension folder under the current plan's target.
            // Success returns to page 0, where Render re-detects the plan, and any exception is
            // shown on the failure page.
            try{int recovered=InstallSafety.RecoverPending(Installer.BackupRoot,InstallSafety.StateRoot); if(recovered==0)InstallSafety.RestorePrevious(Path.Combine(plan.TargetRoot,Installer.ExtensionFolder),Installer.BackupRoot,InstallSafety.StateRoot); MessageBox.Show("版本恢复完成，请重新启动 Illustrator。","KnotColor");page=0;Render();}
            catch(Exception exception){completionDetails=exception.Message;page=3;Render();}
        };
        installStatus.SetBounds(56, 454, 716, 24); installStatus.BackColor = Color.Transparent; installStatus.ForeColor=Color.FromArgb(199,179,255); installStatus.AutoEllipsis=true;
        installProgress.SetBounds(56, 485, 716, 8); installProgress.Style = ProgressBarStyle.Marquee; installProgress.MarqueeAnimationSpeed = 24;
        Controls.AddRange(new Control[] { title, version, body, details, menuPath, backup, choosePath, back, next, cancel, close, openBackups, restoreBackup, installStatus, installProgress });
        // The final Render applies page 0's visibility and texts before the form is first shown.
        AcceptButton = next; CancelButton = cancel; Render();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Keep the explanatory text visible. Focusing the button otherwise
        // selects and scrolls the unavoidable multi-line message control.
        details.Select(0, 0);
        next.Select();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Never orphan a backup/copy operation by letting the form disappear
        // mid-transaction; the prior version can still be restored afterwards.
        if (page==4){e.Cancel=true;return;}
        base.OnFormClosing(e);
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle,int message,IntPtr wParam,IntPtr lParam);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A left press in the top 100 pixels releases mouse capture and posts message 0xA1 with
        // wParam 2 to the form's own handle. This is the usual Win32 way to start a title-bar
        // drag, and the form needs it because FormBorderStyle.None removes the caption.
        if(e.Button==MouseButtons.Left && e.Y<100){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintSurface(g);
        PaintBrand(g);
        // Let child labels, buttons, and transparent controls paint above the
        // background instead of covering them after all controls are composited.
        base.OnPaint(e);
    }

    /// <summary>
    /// Paints the background layers from back to front: a diagonal gradient, two soft glows, a
    /// translucent rounded panel, and a divider line under the version text.
    /// </summary>
    internal void PaintSurface(Graphics g)
    {
        using(LinearGradientBrush bg=new LinearGradientBrush(ClientRectangle,Color.FromArgb(27,20,43),Color.FromArgb(14,12,22),55f)) g.FillRectangle(bg,ClientRectangle);
        Glow(g,new Rectangle(420,-170,600,560),Color.FromArgb(62,136,91,245));
        Glow(g,new Rectangle(-230,280,580,480),Color.FromArgb(40,108,76,207));
        Rectangle surface=new Rectangle(28,106,784,426);
        using(GraphicsPath p=GlassButton.Rounded(surface,25))
        {
            using(LinearGradientBrush fill=new LinearGradientBrush(surface,Color.FromArgb(220,48,38,67),Color.FromArgb(236,27,23,38),70f)) g.FillPath(fill,p);
            using(Pen edge=new Pen(Color.FromArgb(85,198,174,255),1f)) g.DrawPath(edge,p);
        }
        using(Pen rule=new Pen(Color.FromArgb(32,255,255,255))) g.DrawLine(rule,56,244,782,244);
    }

    private void PaintBrand(Graphics g)
    {
        using(GraphicsPath mark=GlassButton.Rounded(new Rectangle(30,27,40,40),12))
        using(LinearGradientBrush mb=new LinearGradientBrush(new Rectangle(30,27,40,40),Color.FromArgb(175,144,255),Color.FromArgb(113,78,230),70f)) g.FillPath(mb,mark);
        using(Font initial=new Font("Segoe UI",20f,FontStyle.Bold)) TextRenderer.DrawText(g,"K",initial,new Rectangle(30,26,40,40),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        using(Font name=new Font("Microsoft YaHei UI",12,FontStyle.Bold)) TextRenderer.DrawText(g,"织序 KnotColor",name,new Point(82,27),Ink);
        using(Font tag=new Font("Segoe UI",8F,FontStyle.Bold))
        {
            TextRenderer.DrawText(g,"COLOR WORKFLOW / INSTALLER",tag,new Point(84,52),Muted);
            // The footer tagline follows the page: page 2 and page 3 each have their own text, and
            // every other page shows the default line.
            TextRenderer.DrawText(g,page==2?"READY TO CREATE":page==3?"LET'S TRY AGAIN":"A LITTLE COLOR. A BETTER WORKFLOW.",tag,new Point(30,620),Color.FromArgb(126,114,153));
        }
        for(int i=0;i<3;i++)
        {
            // Dots light up to the current step, and pages 2 to 4 all count as step 2; for
            // example, page 1 lights the first two dots and page 4 lights all three.
            int active=page>=2?2:page;
            using(Brush dot=new SolidBrush(i<=active?Color.FromArgb(170,141,255):Color.FromArgb(60,49,79))) g.FillEllipse(dot,690+i*16,80,6,6);
        }
        using(Pen border=new Pen(Color.FromArgb(80,134,108,172))) g.DrawRectangle(border,0,0,ClientSize.Width-1,ClientSize.Height-1);
    }

    /// <summary>
    /// Fills an ellipse with a path gradient whose centre has the given colour and whose rim is
    /// transparent, so the glow fades out toward its edge.
    /// </summary>
    private static void Glow(Graphics g, Rectangle bounds, Color color)
    {
        using(GraphicsPath p=new GraphicsPath())
        {
            p.AddEllipse(bounds);
            using(PathGradientBrush b=new PathGradientBrush(p)) { b.CenterColor=color; b.SurroundColors=new[]{Color.Transparent}; g.FillEllipse(b,bounds); }
        }
    }

    private void ChoosePath(object sender, EventArgs e)
    {
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "请选择 Adobe\\CEP\\extensions 文件夹（不是 Illustrator.exe 所在目录）。";
            // The dialog starts at the previously validated folder if there is one, and otherwise
            // at the detected target root.
            dlg.ShowNewFolderButton = true; dlg.SelectedPath = string.IsNullOrEmpty(customExtensionRoot)?plan.TargetRoot:customExtensionRoot;
            while(!Directory.Exists(dlg.SelectedPath)&&Directory.GetParent(dlg.SelectedPath)!=null)dlg.SelectedPath=Directory.GetParent(dlg.SelectedPath).FullName;
            if (dlg.ShowDialog(this) != DialogResult.OK)return;
            // Render is called while still on page 0, so the plan is re-detected with the chosen
            // root and the displayed location updates at once. A rejected folder sends the wizard
            // to the failure page with the validation message.
            try{customExtensionRoot=Installer.ValidateExtensionRoot(dlg.SelectedPath);Render();}
            catch(Exception ex){completionDetails=ex.Message;page=3;Render();}
        }
    }

    private void Render()
    {
        // Detection runs only on pages 0 and 1, so the plan used for the completion and failure
        // texts is the one that was confirmed.
        if(page<2 && previewPlan==null)plan=Installer.DetectInstallPlan(customExtensionRoot);
        bool installing = page == 4;
        // On page 2 the line states the installed target version; every other page shows the
        // summary built from the plan.
        version.Text=page==2?("已安装版本：v"+targetVersion):Installer.FormatVersionSummary(plan,targetVersion);
        back.Visible = page == 1 || page == 3;
        backup.Visible = page == 1;
        choosePath.Visible = page == 0;
        // On page 2 the read-only details box and the menu guide take the place of the body label,
        // and the guide animation restarts each time. The body is taller on page 3 so longer error
        // messages fit.
        details.Visible = page == 2; menuPath.Visible=page==2;if(page==2)menuPath.Play(); body.Visible = !(page == 2);body.Height=page==3?235:178;
        installStatus.Visible = installing;
        installProgress.Visible = installing;
        openBackups.Visible=page==2; restoreBackup.Visible=page==2;
        cancel.Visible = !installing;
        close.Visible = !installing;
        // While installing, Next is disabled and Cancel and Close are hidden; OnFormClosing
        // additionally refuses to close on page 4.
        next.Enabled = !installing;
        cancel.Text = page >= 2 ? "关闭" : "取消";
        if (page == 0)
        {
            title.Text = plan.IsUpgrade ? "让色彩工作流，保持最新。" : "让每一个色号，落到画板上。";
            body.Text = (plan.IsUpgrade ? "安装类型：升级安装" : "安装类型：首次安装") + "\r\n\r\nIllustrator：" + plan.IllustratorSummary + "\r\n\r\n安装位置：" + Path.Combine(plan.TargetRoot, Installer.ExtensionFolder) + "\r\n\r\n继续前请保存工作，并完全退出 Illustrator。";
            next.Text = "继续  →";
        }
        else if (page == 1)
        {
            title.Text = plan.IsUpgrade ? "准备好，更新你的 KnotColor。" : "准备好，开始新的色彩工作流。";
            body.Text = (plan.IsUpgrade ? "确认升级安装。已安装的旧插件将先备份，再更新至新版本。" : "确认首次安装。将为当前 Illustrator 配置 KnotColor 插件。")+"\r\n\r\n目标位置："+Path.Combine(plan.TargetRoot,Installer.ExtensionFolder)+"\r\n\r\n其他已知旧副本会保留在备份目录，可按需恢复。"; 
            next.Text = plan.IsUpgrade ? "确认更新" : "开始安装";
        }
        else if (page == 2)
        {
            title.Text = plan.IsUpgrade ? "更新完成，继续创造。" : "安装完成，开始创造。";
            details.Text = completionDetails ?? "织序 KnotColor 已安装。";
            next.Text = "完成";
        }
        else if(installing)
        {
            title.Text = "正在安装 KnotColor…";
            body.Text = "正在解压、校验并安装插件。\r\n\r\n如果选择了设置备份，旧版 Illustrator 的设置文件较多时可能需要一些时间；窗口会保持响应，请稍候。";
            next.Text = "正在安装…";
            // Keeps the latest progress message if the worker has already reported one, rather
            // than overwriting it on re-render.
            if(string.IsNullOrEmpty(installStatus.Text))installStatus.Text="正在准备安装…";
        }
        else
        {
            title.Text = "安装未完成，请检查后重试。";
            body.Text = (completionDetails ?? "安装遇到问题。") + "\r\n\r\n请先退出 Illustrator，确认目标目录可用，然后重试。\r\n已有备份不会因关闭此窗口而被清除。";
            next.Text = "返回并重试";
        }
        Invalidate();
    }

    /// <summary>
    /// Pages 0 and 3 both advance to confirmation, page 1 starts the install, and any other page
    /// closes the form. Page 4 never reaches this handler because Next is disabled there.
    /// </summary>
    private void Next(object sender, EventArgs e)
    {
        if (page == 0) { page = 1; Render(); return; }
        if (page == 3) { page = 1; Render(); return; }
        if (page == 1)
        {
            // In preview mode, confirming jumps straight to the success page with a notice and
            // performs no installation.
            if(previewPlan!=null){completionDetails="界面预览，不执行安装。";page=2;Render();return;}
            // The checkbox state and chosen root are read on the UI thread before the worker
            // starts, so the background delegate never touches controls.
            bool backupSettings = backup.Checked; string selectedRoot=customExtensionRoot;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress=true;
            worker.DoWork += delegate(object workerSender, DoWorkEventArgs args)
            {
                // Each status string from Install goes through ReportProgress, which raises
                // ProgressChanged on the UI thread where the label can be updated.
                args.Result=Installer.Install(backupSettings,selectedRoot,status=>worker.ReportProgress(0,status));
            };
            worker.ProgressChanged += delegate(object workerSender,ProgressChangedEventArgs args){installStatus.Text=Convert.ToString(args.UserState);};
            worker.RunWorkerCompleted += delegate(object workerSender, RunWorkerCompletedEventArgs args)
            {
                // GetBaseException unwraps nested exceptions so the innermost message is the one
                // shown on the failure page.
                completionDetails = args.Error == null ? Convert.ToString(args.Result) : args.Error.GetBaseException().Message;
                page = args.Error == null ? 2 : 3;
                worker.Dispose();
                // The worker is disposed in its own completion handler, and Render is skipped if
                // the form has already been disposed.
                if (!IsDisposed) Render();
            };
            // Page 4 is set and rendered before RunWorkerAsync, so the controls are locked and
            // closing is blocked before any work begins.
            page=4;installStatus.Text="正在准备安装…";Render();
            worker.RunWorkerAsync();
            return;
        }
        Close();
    }

    private static readonly Color Ink = Color.FromArgb(246, 242, 255); private static readonly Color Muted = Color.FromArgb(184, 176, 202);
}

/// <summary>
/// Draws three rounded boxes joined by arrows and highlights them one after another. Play starts
/// the sequence; the timer advances it and stops after the last step.
/// </summary>
internal sealed class MenuPathGuide : Control
{
    /// <summary>
    /// activeStep -1 leaves every box unhighlighted until Play is called; elapsedSteps counts timer
    /// ticks since Play.
    /// </summary>
    private readonly Timer timer=new Timer();private int activeStep=-1,elapsedSteps;
    internal MenuPathGuide()
    {
        AccessibleRole=AccessibleRole.Graphic;
        AccessibleName="Illustrator 中打开织序 KnotColor 的菜单路径";
        AccessibleDescription="依次点击窗口、扩展功能旧版、织序 KnotColor。";
        SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        // At 560 ms per tick, ticks 1 and 2 move the highlight to boxes 1 and 2, and tick 3 only
        // stops the timer. The last box therefore stays active, and the earlier boxes show as
        // done.
        BackColor=Color.Transparent;timer.Interval=560;timer.Tick+=delegate{elapsedSteps++;if(elapsedSteps>=3)timer.Stop();else activeStep=elapsedSteps;Invalidate();};
    }
    /// <summary>
    /// Stopping the timer and resetting both counters lets a repeated call restart cleanly from the
    /// first box.
    /// </summary>
    internal void Play(){timer.Stop();elapsedSteps=0;activeStep=0;Invalidate();timer.Start();}
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        using(Font label=new Font("Microsoft YaHei UI",9f,FontStyle.Bold)) TextRenderer.DrawText(g,"重启 Illustrator 后，依次点击",label,new Point(0,0),Muted);
        Rectangle[] steps={new Rectangle(18,30,150,48),new Rectangle(213,30,260,48),new Rectangle(518,30,180,48)};
        string[] labels={"窗口","扩展功能（旧版）","织序 KnotColor"};
        using(Font number=new Font("Segoe UI",8f,FontStyle.Bold)) using(Font text=new Font("Microsoft YaHei UI",9f,FontStyle.Bold)) using(Pen line=new Pen(Color.FromArgb(105,166,148,214),1.4f))
        {
            for(int i=0;i<steps.Length;i++)
            {
                // Boxes before the active index are drawn as done, the box at that index as
                // active, and the rest as pending.
                Rectangle r=steps[i];bool active=i==activeStep,done=i<activeStep;
                Color stroke=active?Color.FromArgb(204,177,255):done?Color.FromArgb(132,110,196):Color.FromArgb(76,68,95);
                Color fillA=active?Color.FromArgb(100,112,78,184):done?Color.FromArgb(72,92,70,132):Color.FromArgb(62,38,33,51);
                Color fillB=active?Color.FromArgb(88,76,53,132):Color.FromArgb(48,29,25,40);
                using(GraphicsPath shape=GlassButton.Rounded(r,12))
                using(LinearGradientBrush fill=new LinearGradientBrush(r,fillA,fillB,90f))
                using(Pen outline=new Pen(stroke,active?1.5f:1)) { g.FillPath(fill,shape);g.DrawPath(outline,shape); }
                Rectangle numberOval=new Rectangle(r.X+11,r.Y+14,20,20);
                using(Brush circle=new SolidBrush(active?Color.FromArgb(166,128,255):stroke)) g.FillEllipse(circle,numberOval);
                TextRenderer.DrawText(g,(i+1).ToString(),number,numberOval,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g,labels[i],text,new Rectangle(r.X+36,r.Y+2,r.Width-42,r.Height-4),active||done?Ink:Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
                if(i<steps.Length-1)
                {
                    // The arrow runs from 8 px past this box to 8 px before the next box, at
                    // mid-height. For the first gap that is x 176 to 205 at y 54, and it takes the
                    // highlight colour once the active step has passed this box.
                    int start=r.Right+8,end=steps[i+1].Left-8,y=r.Top+r.Height/2;
                    using(Pen arrow=new Pen(i<activeStep?Color.FromArgb(180,166,137,255):line.Color,1.4f)){g.DrawLine(arrow,start,y,end,y);g.DrawLine(arrow,end-4,y-4,end,y);g.DrawLine(arrow,end-4,y+4,end,y);}
                }
            }
        }
    }
    /// <summary>
    /// The timer is owned by this control, so it is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
    private static readonly Color Ink=Color.FromArgb(246,242,255),Muted=Color.FromArgb(184,176,202);
}
