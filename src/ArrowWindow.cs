/*
 * Builds the window where a user picks an HTML file, chooses an arrow image, a start point and an
 * initial side, and then previews or generates a copy of the file with the arrow added. Every
 * control change funnels into SettingsChanged, which closes any open preview and clears the
 * previous result, so a result always matches the settings currently shown. CurrentSettings turns
 * the control state into an ArrowSettings, which ShowPreview hands to PreviewSession.Start and
 * Generate hands to Engine.Process, both on a worker thread while SetBusy locks the inputs.
 * Preview callbacks return on other threads and are marshalled back with BeginInvoke, and the
 * previewVersion counter lets the window ignore callbacks from a preview that has since been
 * closed. The Check methods and SetHeadingForTest drive the controls directly and report whether
 * they behave as expected.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class ArrowWindow : Form
{
    internal const string Title = "ZenbeLio Interactive Reading Arrow";
    private static readonly Color Navy = Color.FromArgb(20, 39, 65);
    private static readonly Color Gold = Color.FromArgb(171, 138, 68);
    private readonly Button select, open, folder, preview, custom, shortcut;
    private readonly ReadingArrowButton add;
    private readonly Label selected, status, selectionLabel;
    private readonly HeadingTextBox heading;
    private readonly ComboBox startMode;
    private readonly RadioButton left, right;
    private readonly RadioButton[] arrows;
    private readonly PictureBox[] thumbnails;
    private readonly TabControl tabs;
    private readonly ToolTip tips;
    /// <summary>
    /// input is null until SetInput accepts a local, existing .html or .htm file; output stays null
    /// until Generate succeeds and is cleared again by any settings change.
    /// </summary>
    private string input, output, customImage;
    private bool busy;
    /// <summary>
    /// Start block picked in Preview; it is passed on as ArrowSettings.selection and cleared when a
    /// new file is chosen or the engine reports it stale.
    /// </summary>
    private Marker marker;
    private PreviewSession previewSession;
    /// <summary>
    /// Increased by each ClosePreview; a preview callback acts only if the value it captured at
    /// start still matches, so callbacks from a closed session do nothing.
    /// </summary>
    private int previewVersion;

    public ArrowWindow()
    {
        select = new Button(); open = new Button(); folder = new Button(); preview = new Button(); custom = new Button(); shortcut = new Button();
        add = new ReadingArrowButton();
        selected = new Label(); status = new Label(); selectionLabel = new Label();
        heading = new HeadingTextBox(); startMode = new ComboBox();
        left = new RadioButton(); right = new RadioButton();
        tabs = new TabControl(); tips = new ToolTip();
        Text = Title;
        BackColor = Color.FromArgb(246, 243, 236);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); ForeColor = Navy; Font = new Font("Segoe UI", 10);
        ClientSize = new Size(800, 700);
        MinimumSize = new Size(740, 700);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AllowDrop = true;
        // The scrolling outer panel lets the auto-sized layout below stay reachable when the
        // window is resized below its content height.
        var shell = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        Controls.Add(shell);
        var main = new TableLayoutPanel{Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(28, 20, 28, 22), ColumnCount = 1};
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.Controls.Add(main);
        var eyebrow = new Label{Text="ZenbeLio Companion Tools", ForeColor=Gold, AutoSize=true, Font=new Font("Segoe UI",11,FontStyle.Bold), Margin=new Padding(0,0,0,6)};
        var title = new Label{Text="Interactive Reading Arrow", AutoSize=true, Font=new Font("Segoe UI",23,FontStyle.Bold), Margin=new Padding(0,0,0,8)};
        var summary = new Label{Text="Customize your reading guide. Your original HTML file will not be modified.", AutoSize=true, Margin=new Padding(0,0,0,16)};
        Configure(select, "Select HTML File", false); select.Click += delegate { SelectFile(); };
        selected.Text = "No HTML file selected. You can also drop a file here."; selected.AutoEllipsis = true; selected.Dock = DockStyle.Top; selected.Height = 28; selected.Margin = new Padding(0,8,0,12);
        tabs.Dock = DockStyle.Top; tabs.Height = 250; tabs.Margin = new Padding(0,0,0,16);
        var appearance = new TabPage("Choose Your Arrow") { BackColor = BackColor, Padding = new Padding(12) };
        var behavior = new TabPage("When Should the Arrow Appear?") { BackColor = BackColor, Padding = new Padding(12) };
        tabs.TabPages.Add(appearance); tabs.TabPages.Add(behavior);
        var arrowContent = new FlowLayoutPanel{Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false, AutoScroll=true};
        appearance.Controls.Add(arrowContent);

        var arrowChoices = new FlowLayoutPanel{AutoSize=true, WrapContents=false, Margin=new Padding(0,4,0,14)};
        arrowContent.Controls.Add(arrowChoices);
        string[] labels = { "Classic Brown", "ZenbeLio Gold", "Navy Blue", "Custom Image" };
        string[] images = { "arrow.png", "arrow-gold.png", "arrow-navy.png" };
        arrows = new RadioButton[4]; thumbnails = new PictureBox[4];
        for (int i = 0; i < 4; i++) {
            int index = i;
            var choice = new FlowLayoutPanel{Width=156,Height=104,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0,0,10,0)};
            thumbnails[i] = new PictureBox{Size=new Size(140,55),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle,AccessibleName=labels[i]+" thumbnail"};
            if (i < 3) {
                // The file's bitmap is copied so that the file handle is released when the source
                // is disposed; a missing or unreadable image leaves the thumbnail blank.
                try { using (var source = Image.FromFile(Path.Combine(Engine.Root,"app","gui",images[i]))) thumbnails[i].Image = new Bitmap(source); } catch (Exception) { }
            } else {
                // The fourth choice has no image file, so a small picture-frame placeholder is
                // drawn in code until a custom PNG replaces it.
                var bitmap = new Bitmap(140,55); using (var graphics=Graphics.FromImage(bitmap)) using (var pen=new Pen(Gold,2f)) using (var dark=new SolidBrush(Navy)) using (var gold=new SolidBrush(Gold)) { graphics.Clear(Color.White); graphics.SmoothingMode=SmoothingMode.AntiAlias; graphics.DrawRectangle(pen,51,13,38,29); graphics.FillEllipse(gold,76,19,6,6); graphics.FillPolygon(dark,new[]{new Point(55,37),new Point(65,25),new Point(72,32),new Point(77,28),new Point(85,37)}); }
                thumbnails[i].Image = bitmap;
            }
            arrows[i] = new RadioButton{Text=labels[i],AutoSize=true,Margin=new Padding(0,8,0,0)};
            // Each radio button sits in its own panel, so WinForms does not group them; unchecking
            // the other three here keeps exactly one checked, and only the newly checked button
            // calls SettingsChanged.
            arrows[i].CheckedChanged += delegate { if (arrows[index].Checked) { for (int j=0;j<4;j++) if (j!=index) arrows[j].Checked=false; SettingsChanged(); } };
            // Clicking the custom thumbnail before any PNG has been chosen opens the file dialog
            // straight away.
            thumbnails[i].Click += delegate { arrows[index].Checked=true; if (index==3 && customImage==null) SelectCustom(); };
            choice.Controls.Add(thumbnails[i]); choice.Controls.Add(arrows[i]); arrowChoices.Controls.Add(choice);
        }
        arrows[0].Checked = true;
        Configure(custom,"Select PNG Image",false); custom.Click += delegate { SelectCustom(); };
        arrowContent.Controls.Add(custom);
        arrowContent.Controls.Add(new Label{Text="Personal PNG: up to 2 MB and 2048 x 2048 pixels. Transparency is preserved.",AutoSize=true,Margin=new Padding(0,8,0,0)});
        var behaviorLayout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=5};
        behaviorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
        behaviorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        behavior.Controls.Add(behaviorLayout);
        startMode.DropDownStyle = ComboBoxStyle.DropDownList; startMode.Dock = DockStyle.Top; startMode.Items.AddRange(new object[] { "At a specific heading", "At the beginning of the document", "Choose in Preview" }); startMode.SelectedIndex = 0;
        // The heading box is usable only for the first mode, "At a specific heading"; the other
        // modes ignore it.
        startMode.SelectedIndexChanged += delegate { heading.Enabled = startMode.SelectedIndex==0; SettingsChanged(); if (heading.Enabled) heading.Focus(); };
        heading.Dock = DockStyle.Top; heading.AccessibleName="Tutorial heading"; heading.AccessibleDescription="Enter the heading exactly as it appears in your document";
        heading.TextChanged += delegate { SettingsChanged(); };
        // Switching to the behaviour tab puts the cursor in the heading box, but only while
        // heading mode is selected.
        tabs.SelectedIndexChanged += delegate { if (tabs.SelectedIndex==1 && startMode.SelectedIndex==0) heading.Focus(); };
        selectionLabel.Text = "Use Preview to select a paragraph or section."; selectionLabel.AutoSize = true; selectionLabel.Margin=new Padding(0,8,0,8);
        var sides = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,Margin=new Padding(0,8,0,0)};
        left.Text="Left"; left.AutoSize=true; left.Checked=true; right.Text="Right"; right.AutoSize=true; right.Margin=new Padding(26,3,3,3);
        left.CheckedChanged += delegate { SettingsChanged(); }; right.CheckedChanged += delegate { SettingsChanged(); };
        sides.Controls.Add(left); sides.Controls.Add(right);
        behaviorLayout.Controls.Add(new Label{Text="Starting point",AutoSize=true},0,0); behaviorLayout.Controls.Add(startMode,1,0);
        behaviorLayout.Controls.Add(new Label{Text="Heading text",AutoSize=true},0,1); behaviorLayout.Controls.Add(heading,1,1); behaviorLayout.Controls.Add(selectionLabel,1,2);
        behaviorLayout.Controls.Add(new Label{Text="Initial Arrow Position",AutoSize=true,Margin=new Padding(0,10,0,0)},0,3); behaviorLayout.Controls.Add(sides,1,3);
        behaviorLayout.Controls.Add(new Label{Text="Preview selects the start only. Set Left or Right above.",AutoSize=true,Margin=new Padding(0,8,0,0)},1,4);
        var primaryActions = new FlowLayoutPanel{AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0)};
        // Preview and Add stay disabled until SetInput accepts a file; their handlers are async so
        // the window keeps responding while the work runs.
        Configure(preview, "Preview", false); preview.Enabled=false; preview.Click += async delegate { await ShowPreview(); };
        Configure(add, "Add Interactive Arrow", true); add.DisabledTextColor = Gold; add.Enabled=false; add.Click += async delegate { await Generate(); };
        primaryActions.Controls.Add(preview); primaryActions.Controls.Add(add);
        status.Text = "Works offline. The arrow image is included in the result."; status.Dock = DockStyle.Top; status.Height=65; status.Margin=new Padding(0,14,0,8); status.AccessibleName="Processing status";
        var resultActions = new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Margin=new Padding(0)};
        Configure(open,"Open Result",false); Configure(folder,"Open Folder",false); open.Enabled=folder.Enabled=false;
        open.Click += delegate { Launch(false); }; folder.Click += delegate { Launch(true); };
        resultActions.Controls.Add(open); resultActions.Controls.Add(folder);
        Configure(shortcut, "Create Desktop Shortcut", false); resultActions.Controls.Add(shortcut);
        tips.SetToolTip(shortcut, "Optional. Keep the extracted application folder in its current location.");
        shortcut.Click += delegate {
            try {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // DesktopShortcut.CreateAt returns the text shown in the message box; any
                // exception it throws is replaced by a generic explanation.
                MessageBox.Show(this, DesktopShortcut.CreateAt(desktop, Application.ExecutablePath), "Desktop shortcut", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception) { MessageBox.Show(this, "The shortcut could not be created. Check that your Desktop is available and writable. Windows policies may block shortcut creation. You can still open the application from its extracted folder.", "Desktop shortcut", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        var note = new Label{Text="Keep the result beside the tutorial's original images and materials.",AutoSize=true,ForeColor=Color.FromArgb(93,98,108),Margin=new Padding(0,14,0,0)};
        foreach (var control in new Control[]{eyebrow,title,summary,select,selected,tabs,primaryActions,status,resultActions,note}) main.Controls.Add(control);
        // Pressing Enter in the window triggers Add Interactive Arrow.
        AcceptButton = add;
        // Drops are refused while busy and accepted only when the data carries a file list.
        DragEnter += delegate(object sender, DragEventArgs e){ if(!busy && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect=DragDropEffects.Copy; };
        // Exactly one file is accepted; SetInput then checks its location and extension just as it
        // does for a file chosen in the dialog.
        DragDrop += delegate(object sender, DragEventArgs e){ if(busy)return; string[] files=e.Data.GetData(DataFormats.FileDrop) as string[]; if(files==null||files.Length!=1){status.Text="Drop one HTML file at a time.";return;} SetInput(files[0]); };
    }
    private static void Configure(Button button,string text,bool primary)
    {
        // Primary buttons get a navy fill with white text, the others a white fill with navy text
        // and a gold border.
        button.Text=text; button.AutoSize=true; button.AutoSizeMode=AutoSizeMode.GrowAndShrink; button.Padding=new Padding(15,8,15,8); button.FlatStyle=FlatStyle.Flat; button.FlatAppearance.BorderColor=primary?Navy:Gold; button.BackColor=primary?Navy:Color.White; button.ForeColor=primary?Color.White:Navy; button.Cursor=Cursors.Hand; button.Margin=new Padding(0,0,12,0);
    }
    /// <summary>
    /// Increasing the counter first makes any callbacks still queued from the old session stale
    /// even before the session is disposed.
    /// </summary>
    private void ClosePreview() { previewVersion++; if(previewSession!=null){previewSession.Dispose();previewSession=null;} }
    /// <summary>
    /// With no file loaded there is no result to invalidate, so only the preview is closed.
    /// </summary>
    private void SettingsChanged() { ClosePreview(); if(input!=null){output=null;open.Enabled=folder.Enabled=false;status.Text="Settings changed. Preview or generate the tutorial again.";} }
    private void SelectFile()
    {
        using(OpenFileDialog dialog=new OpenFileDialog{Title="Select an exported HTML tutorial",Filter="HTML tutorials (*.html;*.htm)|*.html;*.htm",CheckFileExists=true,Multiselect=false}) if(dialog.ShowDialog(this)==DialogResult.OK) SetInput(dialog.FileName);
    }
    private void SelectCustom()
    {
        using(OpenFileDialog dialog=new OpenFileDialog{Title="Choose your PNG arrow",Filter="PNG images (*.png)|*.png",CheckFileExists=true}) {
            if(dialog.ShowDialog(this)!=DialogResult.OK) return;
            // The file is rejected if it is larger than 2097152 bytes (2 × 1024 × 1024), on a
            // network drive, not PNG-encoded, or wider or taller than 2048 pixels; each case
            // throws so the single catch below shows one message. The old thumbnail is disposed
            // only after the new copy is in place.
            try { FileInfo fileInfo=new FileInfo(dialog.FileName); if(fileInfo.Length>2097152L || new DriveInfo(Path.GetPathRoot(dialog.FileName)).DriveType==DriveType.Network) throw new IOException(); using(Image source=Image.FromFile(dialog.FileName)) { if(source.RawFormat.Guid!=ImageFormat.Png.Guid || source.Width>2048 || source.Height>2048) throw new IOException(); Image old=thumbnails[3].Image; thumbnails[3].Image=new Bitmap(source); if(old!=null)old.Dispose(); }
                // Selecting a PNG also checks the custom choice, and that invalidates any preview
                // or result.
                customImage=Path.GetFullPath(dialog.FileName); tips.SetToolTip(thumbnails[3],Path.GetFileName(customImage)); arrows[3].Checked=true; SettingsChanged(); status.Text="Custom PNG selected: "+Path.GetFileName(customImage); }
            catch (Exception) { status.Text="Choose a readable PNG, at most 2 MB and 2048 x 2048 pixels."; }
        }
    }
    internal void SetInput(string file)
    {
        // Every earlier selection, preview and result is dropped before the new file is checked,
        // so a rejected file leaves the window with nothing selected.
        ClosePreview(); marker=null; selectionLabel.Text="Use Preview to select a paragraph or section."; output=null; open.Enabled=folder.Enabled=false;
        string extension=Path.GetExtension(file).ToLowerInvariant();
        bool local=false;
        // Paths beginning with two backslashes (UNC) and paths on mapped network drives count as
        // non-local; if the drive cannot be inspected, local stays false and the file is rejected.
        try { local=!file.StartsWith("\\\\") && new DriveInfo(Path.GetPathRoot(Path.GetFullPath(file))).DriveType!=DriveType.Network; } catch(Exception) { }
        if(!local || !File.Exists(file) || (extension!=".html" && extension!=".htm")) { input=null; add.Enabled=preview.Enabled=false; selected.Text="No HTML file selected."; status.Text="Select an existing .html or .htm file."; return; }
        // The full path is kept so later steps do not depend on the current directory; the tooltip
        // shows it, while the label shows only the file name.
        input=Path.GetFullPath(file); selected.Text=Path.GetFileName(input); tips.SetToolTip(selected,input); add.Enabled=preview.Enabled=true; status.Text="Ready. A separate HTML file will be saved in the same folder.";
    }
    internal ArrowSettings CurrentSettings() {
        // Only one button is checked at a time, so this finds its index; for example "Navy Blue"
        // gives 2, which maps to "navy" below.
        int arrow=0; for(int i=0;i<4;i++) if(arrows[i].Checked) arrow=i;
        // The arrays follow the order of the combo box items and the radio buttons, so reordering
        // either list silently changes the values sent to the engine; for example SelectedIndex 2
        // becomes "visual".
        return new ArrowSettings{input=input,heading=heading.Text,startMode=new[]{"heading","document","visual"}[startMode.SelectedIndex],side=right.Checked?"right":"left",arrowStyle=new[]{"classic","gold","navy","custom"}[arrow],customImage=customImage,selection=marker};
    }
    /// <summary>
    /// Leaving busy re-enables Add and Preview only when a file is loaded; Open and Folder are only
    /// ever disabled here, and Generate enables them itself on success.
    /// </summary>
    private void SetBusy(bool value){ busy=value; select.Enabled=tabs.Enabled=!value; add.Enabled=preview.Enabled=!value&&input!=null; if(value)open.Enabled=folder.Enabled=false; }
    private void FocusHeadingForCorrection(){ tabs.SelectedIndex=1; heading.Focus(); heading.SelectAll(); }
    /// <summary>
    /// Switches to the behaviour tab, shows the message both in the status line and in a dialog,
    /// then selects the heading text so the user can retype it.
    /// </summary>
    private void ShowHeadingFeedback(string message){ SetBusy(false); tabs.SelectedIndex=1; status.Text=message; MessageBox.Show(this,message,"Check the starting heading",MessageBoxButtons.OK,MessageBoxIcon.Information); FocusHeadingForCorrection(); }
    /// <summary>
    /// Passes in any mode other than heading mode; in heading mode the text must contain something
    /// other than whitespace.
    /// </summary>
    private bool ValidateHeadingInput(){ if(startMode.SelectedIndex!=0 || !string.IsNullOrWhiteSpace(heading.Text)) return true; ShowHeadingFeedback("Enter the heading exactly as it appears in your document, or select At the beginning of the document or Choose in Preview."); return false; }
    private async Task ShowPreview()
    {
        // Ignores repeat clicks while busy and stops before any preview is started if the heading
        // is missing.
        if(busy||input==null) return; if(!ValidateHeadingInput()) return;
        ClosePreview(); SetBusy(true); status.Text="Opening a safe local preview...";
        // The session starts on the thread pool. The first callback stores the block chosen in
        // Preview and clears any result. The second brings this window back to the front. Both are
        // marshalled with BeginInvoke, which throws InvalidOperationException once the window
        // handle is gone, so that is swallowed. The preview URL is then opened through
        // explorer.exe.
        try { ArrowSettings settings=CurrentSettings(); int generation=previewVersion; previewSession=await Task.Run(()=>PreviewSession.Start(settings,delegate(Marker selection){ try { if(!IsDisposed) BeginInvoke((Action)delegate { if(generation!=previewVersion) return; output=null;open.Enabled=folder.Enabled=false;marker=selection;selectionLabel.Text=selection==null?"Selection cleared. Choose a block in Preview.":"Arrow starts here. Preview selection saved.";status.Text=selectionLabel.Text+" Initial position: "+(right.Checked?"Right":"Left")+". Preview dragging is temporary."; }); } catch(InvalidOperationException) { } },delegate{ try { if(!IsDisposed) BeginInvoke((Action)delegate { if(generation==previewVersion) WindowActivation.RestoreAndActivate(this); }); } catch(InvalidOperationException) { } })); Process.Start(new ProcessStartInfo("explorer.exe","\""+previewSession.Url+"\"") { UseShellExecute=true });
            // The status text depends on the mode: visual mode asks the user to pick a block, and
            // the other modes just confirm that the browser was opened.
            status.Text=(settings.startMode=="visual"?"In Preview, select the starting paragraph or section.":"Preview opened in your browser.")+" Initial position: "+(settings.side=="right"?"Right":"Left")+". Dragging in Preview is temporary.";
        }
        catch(Exception exception){ status.Text="Preview: "+exception.Message; ClosePreview(); if((string)exception.Data["code"]=="START_REQUIRED") ShowHeadingFeedback(exception.Message); if(startMode.SelectedIndex==2){marker=null;selectionLabel.Text="Choose a starting point in Preview again.";} }
        finally { SetBusy(false); }
    }
    internal async Task Generate()
    {
        // Uses the same guards as ShowPreview, so an empty heading in heading mode never reaches
        // the engine.
        if(busy||input==null) return; if(!ValidateHeadingInput()) return; SetBusy(true); status.Text="Adding the interactive arrow...";
        // Engine.Process runs off the UI thread; the settings are taken beforehand, while the
        // inputs are still locked by SetBusy.
        try { ArrowSettings settings=CurrentSettings(); Reply reply=await Task.Run(()=>Engine.Process(settings));
            status.Text=reply.message;
            // On success the status keeps the engine's message and adds the chosen side and the
            // output file name, for example "…\nInitial position: Right.\nresult.html".
            if(reply.ok){output=reply.output;status.Text+="\nInitial position: "+(settings.side=="right"?"Right":"Left")+".\n"+Path.GetFileName(output);open.Enabled=folder.Enabled=true;}
            else if(reply.code=="START_REQUIRED" || reply.code=="SELECTION_REQUIRED" || reply.code=="START_INVALID" || reply.code=="SELECTION_STALE"){ tabs.SelectedIndex=1; if(reply.code=="START_REQUIRED") ShowHeadingFeedback(reply.message); if(reply.code=="SELECTION_STALE"){ marker=null; selectionLabel.Text="Document changed. Choose a starting point in Preview again.";} }
        }
        catch(Exception){status.Text="The application could not process this file. Check permissions and extract the complete application folder again.";}
        finally{SetBusy(false);}
    }
    private void Launch(bool containingFolder)
    {
        if(output==null)return;
        // The "/select," argument makes Explorer open the containing folder with the result
        // highlighted; without it the result opens in its default handler.
        try{if(containingFolder)Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+output+"\"") { UseShellExecute=true });else Process.Start(new ProcessStartInfo("explorer.exe","\""+output+"\"") { UseShellExecute=true });}
        catch(Exception){status.Text="Windows could not open the result. Open it from its folder using your browser.";}
    }
    /// <summary>
    /// Passes only after a successful Generate whose engine message contains the quoted phrase,
    /// since that text is copied into the status line.
    /// </summary>
    internal bool CheckResultState(){ return open.Enabled && folder.Enabled && output!=null && status.Text.Contains("original file was not changed"); }
    /// <summary>
    /// Checks the defaults set by the constructor: nothing selected, Add and Open disabled, classic
    /// arrow, empty heading and the left side.
    /// </summary>
    internal bool CheckInitialState() { return select.Text=="Select HTML File" && add.Text=="Add Interactive Arrow" && !open.Enabled && !add.Enabled && !preview.Enabled && shortcut.Text=="Create Desktop Shortcut" && shortcut.Enabled && CurrentSettings().arrowStyle=="classic" && CurrentSettings().heading=="" && CurrentSettings().side=="left"; }
    internal void SetHeadingForTest(string value){ heading.Text=value; }
    /// <summary>
    /// Shows the form off-screen and out of the taskbar so focus can be tested without being seen.
    /// DoEvents lets the focus changes take effect, and the method checks that switching modes and
    /// a busy cycle keep the heading text and return focus to it. It clears the heading again and
    /// hides the form on exit.
    /// </summary>
    internal bool CheckHeadingInput(){ ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; Location=new Point(-32000,-32000); Show(); try { tabs.SelectedIndex=1; Application.DoEvents(); bool ok=heading.Text=="" && heading.Focused && heading.AccessibleDescription=="Enter the heading exactly as it appears in your document"; heading.Text="ROTEIRO"; startMode.SelectedIndex=1; startMode.SelectedIndex=0; Application.DoEvents(); ok=ok&&heading.Focused&&heading.Text=="ROTEIRO"; startMode.SelectedIndex=2; startMode.SelectedIndex=0; Application.DoEvents(); ok=ok&&heading.Focused&&heading.Text=="ROTEIRO"; SetBusy(true); SetBusy(false); FocusHeadingForCorrection(); ok=ok&&heading.Focused&&heading.SelectedText=="ROTEIRO"; heading.Clear(); startMode.SelectedIndex=1; startMode.SelectedIndex=0; return ok&&heading.Text==""&&heading.Focused&&CurrentSettings().side=="left"; } finally { Hide(); } }
    /// <summary>
    /// Sets the gold, right and document choices, then navy, visual and a fake marker, and checks
    /// that CurrentSettings reflects each one; at the end it restores the classic arrow, the left
    /// side, heading mode and no marker.
    /// </summary>
    internal bool CheckCustomization(){ arrows[1].Checked=true; right.Checked=true; startMode.SelectedIndex=1; ArrowSettings visible=CurrentSettings(); bool ok=visible.arrowStyle=="gold" && visible.side=="right" && visible.startMode=="document" && !heading.Enabled; arrows[2].Checked=true; startMode.SelectedIndex=2; marker=new Marker{index=2,hash="test-selection"}; ok=ok&&CurrentSettings().arrowStyle=="navy" && CurrentSettings().startMode=="visual" && CurrentSettings().side=="right"; left.Checked=true; ok=ok&&CurrentSettings().selection.index==2 && CurrentSettings().side=="left"; marker=null; arrows[0].Checked=true; left.Checked=true; startMode.SelectedIndex=0; return ok&&heading.Enabled&&CurrentSettings().arrowStyle=="classic" && CurrentSettings().side=="left"; }
    internal bool CheckButtonStyles()
    {
        // The enabled state is restored in finally, so the check leaves the button as it found it
        // even when it returns early.
        bool originalState = add.Enabled;
        try
        {
            add.Enabled = false;
            // In the disabled state the button must still be navy and actually draw gold text,
            // which is checked by its rendered pixels.
            if (add.BackColor != Navy || add.DisabledTextColor != Gold || !HasTextPixels(add, Gold))
                return false;

            add.Enabled = true;
            return add.BackColor == Navy && add.ForeColor == Color.White
                && HasTextPixels(add, Color.White);
        }
        finally { add.Enabled = originalState; }
    }
    /// <summary>
    /// Renders the button and counts pixels that exactly match the colour, skipping a 3-pixel
    /// margin so the border is not counted; for example a 120 × 40 button scans x 3–116 and y 3–36,
    /// and more than 10 matches pass.
    /// </summary>
    private static bool HasTextPixels(Button button, Color color)
    {
        using (Bitmap image = new Bitmap(button.Width, button.Height))
        {
            button.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            int matches = 0;
            for (int y = 3; y < image.Height - 3; y++)
                for (int x = 3; x < image.Width - 3; x++)
                    if (image.GetPixel(x, y).ToArgb() == color.ToArgb())
                        matches++;
            return matches > 10;
        }
    }
    /// <summary>
    /// Closing is refused while a preview start or a generation is running; otherwise the preview
    /// session is shut down before the window closes.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e){if(busy){e.Cancel=true;status.Text="Please wait for processing to finish before closing.";}else ClosePreview();base.OnFormClosing(e);}
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing closes any preview session, the tooltip and the thumbnail bitmaps this
            // window created.
            ClosePreview();tips.Dispose();
            // The null checks cover thumbnails whose image file could not be loaded.
            foreach (PictureBox thumbnail in thumbnails)if(thumbnail!=null&&thumbnail.Image!=null)thumbnail.Image.Dispose();
        }
        base.Dispose(disposing);
    }
}
