/*
 * Builds the main window's whole control tree in code. There is a left sidebar, a header, and
 * cards at fixed pixel positions for GPU details, cycle settings, test progress and a live log,
 * plus a footer holding the run buttons. BuildInterface keeps in fields every control that other
 * code reads or updates, and wires clicks to StartRun, StopClicked, DetectGpuAsync and the report
 * and link handlers. Small factory helpers give every label, card, box and checkbox the shared
 * palette and fonts. The rest loads an embedded logo, animates its frames through ImageAnimator by
 * posting repaints to the UI thread, and draws it into the window icon. StartLogoAnimation does
 * nothing until BuildInterface has set brandLogoView.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LorreTec
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates and places all controls once, then stores the interactive ones in fields.
        /// Positions are absolute pixels. Content starts at x 262, which is the 240-pixel sidebar
        /// plus a 22-pixel margin, so changing the sidebar width means moving the header and every
        /// card as well.
        /// </summary>
        private void BuildInterface()
        {
            // Layout is suspended while dozens of controls are added. ResumeLayout(false) at the
            // end resumes it without forcing an immediate layout pass.
            SuspendLayout();

            // The sidebar is the only docked top-level panel. The header and cards are placed by
            // hand beside it at x 240 and beyond.
            Panel sidebar = new Panel();
            sidebar.BackColor = Color.FromArgb(9, 9, 9);
            sidebar.Dock = DockStyle.Left;
            sidebar.Width = 240;
            Controls.Add(sidebar);

            // A 1-pixel panel docked to the sidebar's right edge draws the separator line against
            // the content area.
            Panel divider = new Panel();
            divider.BackColor = Color.FromArgb(42, 42, 42);
            divider.Dock = DockStyle.Right;
            divider.Width = 1;
            sidebar.Controls.Add(divider);

            // The 196-pixel rounded frame holds a 182-pixel picture inset by 7 pixels on each side
            // (7 + 182 + 7 = 196).
            RoundedPanel logoPanel = new RoundedPanel();
            logoPanel.BackColor = Surface2;
            logoPanel.Location = new Point(22, 24);
            logoPanel.Size = new Size(196, 196);
            logoPanel.CornerRadius = 18;
            sidebar.Controls.Add(logoPanel);

            PictureBox logoView = new PictureBox();
            logoView.BackColor = Color.Transparent;
            logoView.Location = new Point(7, 7);
            logoView.Size = new Size(182, 182);
            logoView.SizeMode = PictureBoxSizeMode.Zoom;
            // If LoadLogo returned null, brandLogo is null and the picture simply stays empty.
            logoView.Image = brandLogo;
            logoPanel.Controls.Add(logoView);
            // Kept in a field so the animation code can invalidate this view when a new frame is
            // ready.
            brandLogoView = logoView;

            Label brand = MakeLabel("MIDETRO LAB", 15, FontStyle.Bold, TextPrimary);
            brand.Location = new Point(22, 240);
            brand.AutoSize = true;
            sidebar.Controls.Add(brand);

            Label product = MakeLabel("TEST SUITE", 9, FontStyle.Bold, Accent);
            product.Location = new Point(23, 273);
            product.AutoSize = true;
            sidebar.Controls.Add(product);

            // Because the colour passed is Accent, AddSidebarItem also draws the visible marker
            // strip beside this item.
            AddSidebarItem(sidebar, "TESTES DE GPU", 335, Accent);

            // The back colour matches the sidebar and the border is zero, so the button only shows
            // up as a button on hover and press through the FlatAppearance colours.
            reportsButton = new Button();
            reportsButton.Name = "reportsButton";
            reportsButton.Text = "RELATORIOS";
            reportsButton.AccessibleName = "Abrir pasta de relatórios";
            reportsButton.Font = UiFont(8.5f, FontStyle.Bold);
            reportsButton.ForeColor = TextMuted;
            reportsButton.BackColor = sidebar.BackColor;
            reportsButton.FlatStyle = FlatStyle.Flat;
            reportsButton.FlatAppearance.BorderSize = 0;
            reportsButton.FlatAppearance.MouseOverBackColor = Surface2;
            reportsButton.FlatAppearance.MouseDownBackColor = Surface;
            reportsButton.TextAlign = ContentAlignment.MiddleLeft;
            reportsButton.Padding = new Padding(8, 0, 0, 0);
            reportsButton.Location = new Point(12, 367);
            reportsButton.Size = new Size(210, 34);
            reportsButton.Cursor = Cursors.Hand;
            reportsButton.Click += OpenReportsClicked;
            sidebar.Controls.Add(reportsButton);

            // No location is set here. It is positioned later, relative to the footer panel it
            // ends up in.
            instagramButton = new Button();
            instagramButton.Name = "instagramButton";
            instagramButton.Text = "INSTAGRAM  ·  @fmklab";
            instagramButton.AccessibleName = "Abrir Instagram @fmklab";
            instagramButton.Font = UiFont(8.5f, FontStyle.Bold);
            instagramButton.ForeColor = TextMuted;
            instagramButton.BackColor = sidebar.BackColor;
            instagramButton.FlatStyle = FlatStyle.Flat;
            instagramButton.FlatAppearance.BorderSize = 0;
            instagramButton.FlatAppearance.MouseOverBackColor = Surface2;
            instagramButton.FlatAppearance.MouseDownBackColor = Surface;
            instagramButton.TextAlign = ContentAlignment.MiddleLeft;
            instagramButton.Padding = new Padding(8, 0, 0, 0);
            instagramButton.Size = new Size(210, 34);
            instagramButton.Cursor = Cursors.Hand;
            instagramButton.Click += OpenInstagramClicked;
            LinkLabel aboutLink = new LinkLabel();
            aboutLink.Text = "SOBRE E TERMOS DE USO";
            aboutLink.Font = UiFont(8.5f, FontStyle.Bold);
            aboutLink.LinkColor = TextMuted;
            aboutLink.ActiveLinkColor = Accent;
            aboutLink.VisitedLinkColor = TextMuted;
            aboutLink.BackColor = Color.Transparent;
            aboutLink.Location = new Point(23, 417);
            aboutLink.AutoSize = true;
            // Opens the terms dialog modally with this form as owner. The using block disposes the
            // dialog once ShowDialog returns.
            aboutLink.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                using (TermsForm form = new TermsForm(true))
                {
                    form.ShowDialog(this);
                }
            };
            sidebar.Controls.Add(aboutLink);

            // Created here but positioned and added only after the footer panel exists.
            Label version = MakeLabel("MIDETRO LAB GPU EDITION\r\nVersao 4.10.0", 8.5f, FontStyle.Regular, TextMuted);
            // Docked to the sidebar's bottom so its 144 pixels stay pinned there when the window
            // grows taller. Its children use coordinates relative to the footer: the link button
            // at y 10, the version label at y 98.
            Panel sidebarFooter = new Panel();
            sidebarFooter.Name = "sidebarFooter";
            sidebarFooter.Dock = DockStyle.Bottom;
            sidebarFooter.Height = 144;
            sidebarFooter.BackColor = Color.Transparent;
            sidebar.Controls.Add(sidebarFooter);

            instagramButton.Location = new Point(12, 10);
            sidebarFooter.Controls.Add(instagramButton);

            // BuildUpdateButton receives the footer as its parent, so whatever it builds is laid
            // out inside these 144 pixels between the link button and the version text.
            BuildUpdateButton(sidebarFooter);

            version.Location = new Point(22, 98);
            version.AutoSize = true;
            sidebarFooter.Controls.Add(version);

            // Starts at the sidebar's 240-pixel edge and is anchored left and right, so its
            // 1040-pixel width stretches with the form.
            Panel header = new Panel();
            header.BackColor = Back;
            header.Location = new Point(240, 0);
            header.Size = new Size(1040, 92);
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(header);

            Panel headerLine = new Panel();
            headerLine.BackColor = Color.FromArgb(37, 37, 37);
            headerLine.Dock = DockStyle.Bottom;
            headerLine.Height = 1;
            header.Controls.Add(headerLine);

            Label kicker = MakeLabel("MIDETRO LAB  /  LABORATORY SOFTWARE", 7.5f, FontStyle.Bold, Accent);
            kicker.Location = new Point(24, 10);
            kicker.AutoSize = true;
            header.Controls.Add(kicker);

            Label title = MakeLabel("GPU TEST SUITE", 20, FontStyle.Bold, TextPrimary);
            title.Location = new Point(22, 27);
            title.AutoSize = true;
            header.Controls.Add(title);

            Label subtitle = MakeLabel("Plataforma profissional de diagnostico e estabilidade para placas de video", 9, FontStyle.Regular, TextMuted);
            subtitle.Location = new Point(24, 63);
            subtitle.AutoSize = true;
            header.Controls.Add(subtitle);

            // The pill's default 110x30 size from MakePillLabel is overridden to 150x30. Anchoring
            // to the right keeps it at the header's right end as the header widens.
            appStatus = MakePillLabel("PRONTO", Success);
            appStatus.Size = new Size(150, 30);
            appStatus.Location = new Point(850, 27);
            appStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(appStatus);

            // The card spans x 262 to 1258 and stretches horizontally. It holds four caption/value
            // pairs in columns at x 18, 360, 555 and 790.
            RoundedPanel gpuCard = MakeCard(new Point(262, 96), new Size(996, 110));
            gpuCard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(gpuCard);
            AddSectionTitle(gpuCard, "PLACA DETECTADA", 18, 13);

            detectButton = new FlatButton();
            ConfigureButton(detectButton, "DETECTAR NOVAMENTE", Surface2, TextPrimary, 150);
            detectButton.Location = new Point(824, 12);
            detectButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Re-runs detection on each click. Whatever DetectGpuAsync returns is discarded by
            // this handler.
            detectButton.Click += delegate { DetectGpuAsync(); };
            gpuCard.Controls.Add(detectButton);

            // Each call stores the value label through out into its field, so detection code can
            // later write the GPU name, memory, driver and profile text.
            AddGpuField(gpuCard, "GPU", out gpuNameValue, 18, 49, 335);
            AddGpuField(gpuCard, "MEMORIA", out gpuMemoryValue, 360, 49, 180);
            AddGpuField(gpuCard, "DRIVER", out gpuDriverValue, 555, 49, 225);
            AddGpuField(gpuCard, "PERFIL", out gpuProfileValue, 790, 49, 180);

            // Anchored only top-left, so this card keeps its 420x300 size. The status card starts
            // 14 pixels after it (262 + 420 + 14 = 696).
            RoundedPanel configCard = MakeCard(new Point(262, 220), new Size(420, 300));
            configCard.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(configCard);
            AddSectionTitle(configCard, "CONFIGURACAO DO CICLO", 18, 13);

            AddSmallLabel(configCard, "ORDEM DE SERVICO", 18, 48);
            // The text starts empty. The "Opcional" placeholder is only stored in Tag by
            // MakeTextBox and is not drawn by anything here.
            serviceOrder = MakeTextBox("Opcional", 270);
            serviceOrder.Location = new Point(18, 66);
            serviceOrder.Size = new Size(270, 25);
            configCard.Controls.Add(serviceOrder);

            AddSmallLabel(configCard, "CICLOS", 307, 48);
            // Defaults to 60 cycles within 1..999. This matches the initial "CICLO 00 / 60" text
            // of loopStatus.
            loopCount = MakeNumber(60, 1, 999, 78);
            loopCount.Location = new Point(307, 66);
            configCard.Controls.Add(loopCount);

            AddSmallLabel(configCard, "DURACAO DE CADA TESTE", 18, 105);
            // Each test row uses the same grid: checkbox at x 18, a 54-pixel minutes box at x 118
            // and a "min" suffix at x 175. Rows sit 27 pixels apart (y 126, 153, 180, 207, 234),
            // and each duration defaults to 5 within 1..180 minutes.
            useHeaven = MakeCheckBox("Heaven", true, 18, 126);
            configCard.Controls.Add(useHeaven);
            heavenMinutes = MakeNumber(5, 1, 180, 54);
            heavenMinutes.Location = new Point(118, 124);
            configCard.Controls.Add(heavenMinutes);
            AddSuffix(configCard, "min", 175, 128);

            useValley = MakeCheckBox("Valley", true, 18, 153);
            configCard.Controls.Add(useValley);
            valleyMinutes = MakeNumber(5, 1, 180, 54);
            valleyMinutes.Location = new Point(118, 151);
            configCard.Controls.Add(valleyMinutes);
            AddSuffix(configCard, "min", 175, 155);

            useSuperposition = MakeCheckBox("Superposition", true, 18, 180);
            configCard.Controls.Add(useSuperposition);
            superpositionMinutes = MakeNumber(5, 1, 180, 54);
            superpositionMinutes.Location = new Point(118, 178);
            configCard.Controls.Add(superpositionMinutes);
            AddSuffix(configCard, "min", 175, 182);

            useFurmark2 = MakeCheckBox("FurMark 2", true, 18, 207);
            configCard.Controls.Add(useFurmark2);
            furmark2Minutes = MakeNumber(5, 1, 180, 54);
            furmark2Minutes.Location = new Point(118, 205);
            configCard.Controls.Add(furmark2Minutes);
            AddSuffix(configCard, "min", 175, 209);

            useGravityMark = MakeCheckBox("GravityMark", true, 18, 234);
            configCard.Controls.Add(useGravityMark);
            gravityMarkMinutes = MakeNumber(5, 1, 180, 54);
            gravityMarkMinutes.Location = new Point(118, 232);
            configCard.Controls.Add(gravityMarkMinutes);
            AddSuffix(configCard, "min", 175, 236);

            AddSmallLabel(configCard, "RESFRIAMENTO (S)", 238, 105);
            // Cooldown defaults to 120 seconds. Zero is allowed, and the maximum is 3600 seconds,
            // which is one hour.
            cooldownSeconds = MakeNumber(120, 0, 3600, 83);
            cooldownSeconds.Location = new Point(238, 126);
            configCard.Controls.Add(cooldownSeconds);

            // Unchecked by default. The default 100-pixel checkbox width would clip this long
            // caption, so it is widened to 168 pixels and given a smaller font.
            superpositionLicense = MakeCheckBox("Chave Superposition ativada", false, 238, 226);
            superpositionLicense.Size = new Size(168, 21);
            superpositionLicense.Font = UiFont(7.5f, FontStyle.Regular);
            configCard.Controls.Add(superpositionLicense);

            // The tooltip appears after 250 ms and stays up to 16 seconds. ShowAlways lets it
            // appear even when the form is not the active window.
            superpositionLicenseHelp = new ToolTip();
            superpositionLicenseHelp.ToolTipTitle = "Licença do Superposition";
            superpositionLicenseHelp.ToolTipIcon = ToolTipIcon.Warning;
            superpositionLicenseHelp.InitialDelay = 250;
            superpositionLicenseHelp.AutoPopDelay = 16000;
            superpositionLicenseHelp.ShowAlways = true;
            superpositionLicenseHelp.SetToolTip(
                superpositionLicense,
                "O modo Stress do Superposition exige uma chave/licença válida." + Environment.NewLine + Environment.NewLine +
                "A MIDETRO LAB não fornece, solicita nem armazena essa chave. " +
                "Ative-a diretamente no Superposition e marque esta opção." + Environment.NewLine + Environment.NewLine +
                "Sem a confirmação, o Superposition será removido do loop automaticamente.");

            // Sits beside the config card and stretches to the right. The test status labels and
            // the time label are right-anchored, so they move with its right edge.
            RoundedPanel statusCard = MakeCard(new Point(696, 220), new Size(562, 300));
            statusCard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(statusCard);
            AddSectionTitle(statusCard, "ANDAMENTO DOS TESTES", 18, 13);

            loopStatus = MakeLabel("CICLO 00 / 60", 9, FontStyle.Bold, TextMuted);
            loopStatus.Location = new Point(388, 16);
            loopStatus.AutoSize = true;
            loopStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            statusCard.Controls.Add(loopStatus);

            // The five rows are 32 pixels apart. Each status label's out field is what run code
            // updates per test.
            AddTestRow(statusCard, "HEAVEN", out heavenStatus, 50);
            AddTestRow(statusCard, "VALLEY", out valleyStatus, 82);
            AddTestRow(statusCard, "SUPERPOSITION", out superpositionStatus, 114);
            AddTestRow(statusCard, "FURMARK 2", out furmark2Status, 146);
            AddTestRow(statusCard, "GRAVITYMARK", out gravityMarkStatus, 178);

            currentStage = MakeLabel("AGUARDANDO INICIO", 8.5f, FontStyle.Bold, TextMuted);
            currentStage.Location = new Point(18, 211);
            currentStage.AutoSize = true;
            statusCard.Controls.Add(currentStage);

            timerStatus = MakeLabel("00:00:00", 8.5f, FontStyle.Bold, TextMuted);
            timerStatus.Location = new Point(477, 211);
            timerStatus.AutoSize = true;
            timerStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            statusCard.Controls.Add(timerStatus);

            // Per-stage progress uses a 12-pixel bar. The overall progress bar below is thinner
            // and starts after its caption at x 128.
            stageProgress = new AccentProgressBar();
            stageProgress.Location = new Point(18, 237);
            stageProgress.Size = new Size(526, 12);
            stageProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            statusCard.Controls.Add(stageProgress);

            Label totalLabel = MakeLabel("PROGRESSO TOTAL", 7.5f, FontStyle.Bold, TextMuted);
            totalLabel.Location = new Point(18, 263);
            totalLabel.AutoSize = true;
            statusCard.Controls.Add(totalLabel);

            totalProgress = new AccentProgressBar();
            totalProgress.Location = new Point(128, 265);
            totalProgress.Size = new Size(416, 8);
            totalProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            statusCard.Controls.Add(totalProgress);

            // This is the only card anchored on all four sides, so it absorbs extra window height
            // while the cards above stay fixed.
            RoundedPanel logCard = MakeCard(new Point(262, 534), new Size(996, 183));
            logCard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(logCard);
            AddSectionTitle(logCard, "LOG AO VIVO", 18, 12);

            // Right-aligned in a wide box that starts after the section title. Longer sensor text
            // grows leftward instead of overlapping the title.
            telemetryLive = MakeLabel("MSI AFTERBURNER: AGUARDANDO DADOS DOS SENSORES", 8, FontStyle.Bold, TextMuted);
            telemetryLive.Location = new Point(210, 10);
            telemetryLive.Size = new Size(768, 23);
            telemetryLive.TextAlign = ContentAlignment.MiddleRight;
            telemetryLive.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            logCard.Controls.Add(telemetryLive);

            // Read-only with DetectUrls off, so log lines are never turned into clickable links.
            // It uses a fixed-width font created directly rather than through UiFont.
            liveLog = new RichTextBox();
            liveLog.Location = new Point(18, 42);
            liveLog.Size = new Size(960, 123);
            liveLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            liveLog.BackColor = Color.FromArgb(7, 7, 7);
            liveLog.ForeColor = TextMuted;
            liveLog.BorderStyle = BorderStyle.None;
            liveLog.ReadOnly = true;
            liveLog.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            liveLog.DetectUrls = false;
            logCard.Controls.Add(liveLog);

            // Anchored to the bottom, so the run buttons follow the window's lower edge while the
            // log card above stretches.
            Panel footer = new Panel();
            footer.Location = new Point(262, 730);
            footer.Size = new Size(996, 54);
            footer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            footer.BackColor = Back;
            Controls.Add(footer);

            startButton = new FlatButton();
            ConfigureButton(startButton, "INICIAR TESTES", Accent, Color.White, 190);
            startButton.Location = new Point(0, 2);
            startButton.Height = 44;
            startButton.Click += delegate { StartRun(); };
            footer.Controls.Add(startButton);

            // Starts disabled like the stop button. Only the start button can be clicked before a
            // run begins.
            skipButton = new FlatButton();
            ConfigureButton(skipButton, "PULAR ETAPA", Surface2, TextPrimary, 145);
            skipButton.Location = new Point(204, 2);
            skipButton.Height = 44;
            skipButton.Enabled = false;
            skipButton.Click += delegate (object sender, EventArgs e)
            {
                // Only records the request by setting the flag atomically and logging it. Acting
                // on it and resetting it is left to the code that reads skipRequested.
                Interlocked.Exchange(ref skipRequested, 1);
                AppendLog("Solicitacao para pular a etapa atual.", Warning, true);
            };
            footer.Controls.Add(skipButton);

            stopButton = new FlatButton();
            ConfigureButton(stopButton, "ENCERRAR", Color.FromArgb(70, 31, 34), Danger, 130);
            stopButton.Location = new Point(363, 2);
            stopButton.Height = 44;
            stopButton.Enabled = false;
            stopButton.Click += StopClicked;
            footer.Controls.Add(stopButton);

            Label footerRight = MakeLabel("Execucao como Administrador  |  Logs e relatorios salvos automaticamente", 8, FontStyle.Regular, TextMuted);
            footerRight.Location = new Point(520, 17);
            footerRight.AutoSize = true;
            footerRight.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            footer.Controls.Add(footerRight);

            ResumeLayout(false);
        }

        /// <summary>
        /// The stream is kept in a field rather than disposed, because an Image created by
        /// Image.FromStream needs its source stream to stay open for the image's lifetime. Returns
        /// null when the embedded resource is missing.
        /// </summary>
        private Image LoadLogo()
        {
            brandLogoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MIDETROLogo.gif");
            if (brandLogoStream == null) return null;
            return Image.FromStream(brandLogoStream);
        }

        /// <summary>
        /// Returns early when there is no logo or view, when the image has no frames to animate, or
        /// when a handler is already registered. That last check makes repeated calls harmless.
        /// </summary>
        private void StartLogoAnimation()
        {
            if (brandLogo == null || brandLogoView == null || !ImageAnimator.CanAnimate(brandLogo) || brandLogoFrameChanged != null) return;

            // ImageAnimator raises this callback off the UI thread, so the repaint is posted
            // through BeginInvoke. The handle check comes first because BeginInvoke needs a
            // created window handle. Exceptions from a form closing mid-call are caught and
            // dropped.
            brandLogoFrameChanged = delegate (object sender, EventArgs e)
            {
                try
                {
                    if (IsDisposed || brandLogoView.IsDisposed || !brandLogoView.IsHandleCreated) return;
                    brandLogoView.BeginInvoke(new MethodInvoker(RefreshAnimatedLogo));
                }
                catch
                {
                }
            };
            ImageAnimator.Animate(brandLogo, brandLogoFrameChanged);
            // Draws the current frame right away instead of waiting for the first frame-change
            // callback.
            RefreshAnimatedLogo();
        }

        /// <summary>
        /// Runs on the UI thread. UpdateFrames advances the image to the frame due now, and
        /// Invalidate makes the picture box repaint with it. It exits quietly if the form or view
        /// is already disposed.
        /// </summary>
        private void RefreshAnimatedLogo()
        {
            try
            {
                if (IsDisposed || brandLogo == null || brandLogoView == null || brandLogoView.IsDisposed) return;
                ImageAnimator.UpdateFrames(brandLogo);
                brandLogoView.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// StopAnimate must receive the same delegate instance that was passed to Animate. Clearing
        /// the field afterwards lets StartLogoAnimation register again later.
        /// </summary>
        private void StopLogoAnimation()
        {
            if (brandLogo == null || brandLogoFrameChanged == null) return;
            try { ImageAnimator.StopAnimate(brandLogo, brandLogoFrameChanged); }
            catch { }
            brandLogoFrameChanged = null;
        }

        /// <summary>
        /// Renders the logo at 56x56 inside a 64x64 transparent bitmap, leaving a 4-pixel margin on
        /// every side. Icon.FromHandle does not take ownership of the HICON from GetHicon, so a
        /// clone is kept in windowIcon before the raw handle is destroyed in finally.
        /// </summary>
        private void ApplyWindowIcon()
        {
            if (brandLogo == null) return;
            using (Bitmap bitmap = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(brandLogo, 4, 4, 56, 56);
                }
                IntPtr handle = bitmap.GetHicon();
                try
                {
                    windowIcon = (Icon)Icon.FromHandle(handle).Clone();
                    Icon = windowIcon;
                }
                finally
                {
                    DestroyIcon(handle);
                }
            }
        }

        /// <summary>
        /// Adds a 4-pixel strip at the parent's left edge, starting 7 pixels above the text. The
        /// strip is only filled when the item colour is Accent and is transparent otherwise.
        /// Neither control is returned, so neither can be restyled later from a field.
        /// </summary>
        private void AddSidebarItem(Control parent, string text, int y, Color color)
        {
            Panel marker = new Panel();
            marker.BackColor = color == Accent ? Accent : Color.Transparent;
            marker.Location = new Point(0, y - 7);
            marker.Size = new Size(4, 31);
            parent.Controls.Add(marker);

            Label item = MakeLabel(text, 8.5f, FontStyle.Bold, color);
            item.Location = new Point(23, y);
            item.AutoSize = true;
            parent.Controls.Add(item);
        }

        /// <summary>
        /// Every card shares the surface colour, a 14-pixel corner radius and a grey border. Only
        /// position and size vary.
        /// </summary>
        private RoundedPanel MakeCard(Point location, Size size)
        {
            return new RoundedPanel
            {
                Location = location,
                Size = size,
                BackColor = Surface,
                CornerRadius = 14,
                BorderColor = Color.FromArgb(43, 43, 43)
            };
        }

        /// <summary>
        /// Any style that includes Bold becomes the SemiBold face at Regular style, so other flags
        /// are dropped. For example, UiFont(8.5f, Bold | Italic) yields an upright 8.5 pt SemiBold
        /// font. Non-bold styles keep their flags on the regular UI face.
        /// </summary>
        private static Font UiFont(float size, FontStyle style)
        {
            if ((style & FontStyle.Bold) == FontStyle.Bold)
            {
                return new Font("Bahnschrift SemiBold", size, FontStyle.Regular, GraphicsUnit.Point);
            }
            return new Font("Segoe UI", size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Labels are transparent, so the rounded card surface shows through. AutoSize is left at
        /// its default, and callers either enable it or set a fixed size.
        /// </summary>
        private Label MakeLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Font = UiFont(size, style),
                ForeColor = color,
                BackColor = Color.Transparent
            };
        }

        private Label MakePillLabel(string text, Color color)
        {
            Label pill = MakeLabel(text, 8, FontStyle.Bold, color);
            pill.TextAlign = ContentAlignment.MiddleCenter;
            // The background is the text colour at alpha 32, which tints the pill in a faint
            // version of its own colour.
            pill.BackColor = Color.FromArgb(32, color);
            pill.Size = new Size(110, 30);
            return pill;
        }

        private void AddSectionTitle(Control parent, string text, int x, int y)
        {
            Label title = MakeLabel(text, 8, FontStyle.Bold, TextMuted);
            title.Location = new Point(x, y);
            title.AutoSize = true;
            parent.Controls.Add(title);
        }

        private void AddSmallLabel(Control parent, string text, int x, int y)
        {
            Label label = MakeLabel(text, 7, FontStyle.Bold, TextMuted);
            label.Location = new Point(x, y);
            label.AutoSize = true;
            parent.Controls.Add(label);
        }

        private void AddSuffix(Control parent, string text, int x, int y)
        {
            Label label = MakeLabel(text, 8, FontStyle.Regular, TextMuted);
            label.Location = new Point(x, y);
            label.AutoSize = true;
            parent.Controls.Add(label);
        }

        /// <summary>
        /// Places a small caption with its value 20 pixels below it. The value has a fixed width
        /// and AutoEllipsis, so a long GPU or driver name is cut with an ellipsis instead of
        /// spilling into the next column. It starts as "Nao detectada" until detection writes to
        /// it.
        /// </summary>
        private void AddGpuField(Control parent, string title, out Label value, int x, int y, int width)
        {
            AddSmallLabel(parent, title, x, y);
            value = MakeLabel("Nao detectada", 10, FontStyle.Bold, TextPrimary);
            value.Location = new Point(x, y + 20);
            value.Size = new Size(width, 25);
            value.AutoEllipsis = true;
            parent.Controls.Add(value);
        }

        /// <summary>
        /// Draws a 9-pixel dot 4 pixels below the row top, then the test name, then a right-aligned
        /// status box from x 370 to 544 anchored right. Only the status label is handed back. The
        /// dot is not stored, so it keeps its initial colour unless found through the control tree.
        /// </summary>
        private void AddTestRow(Control parent, string name, out Label status, int y)
        {
            Panel dot = new Panel();
            dot.BackColor = Surface2;
            dot.Location = new Point(18, y + 4);
            dot.Size = new Size(9, 9);
            parent.Controls.Add(dot);

            Label nameLabel = MakeLabel(name, 9, FontStyle.Bold, TextPrimary);
            nameLabel.Location = new Point(39, y);
            nameLabel.AutoSize = true;
            parent.Controls.Add(nameLabel);

            status = MakeLabel("AGUARDANDO", 8, FontStyle.Bold, TextMuted);
            status.Location = new Point(370, y + 1);
            status.Size = new Size(174, 20);
            status.TextAlign = ContentAlignment.TopRight;
            status.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            parent.Controls.Add(status);
        }

        /// <summary>
        /// The placeholder is only kept in Tag. Text stays empty, so any placeholder display or
        /// "empty means none" logic must read Tag.
        /// </summary>
        private TextBox MakeTextBox(string placeholder, int width)
        {
            return new TextBox
            {
                BackColor = Surface2,
                ForeColor = TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UiFont(9, FontStyle.Regular),
                Width = width,
                Text = "",
                Tag = placeholder
            };
        }

        /// <summary>
        /// In an object initializer, Minimum and Maximum are assigned before Value. A Value outside
        /// the range would make NumericUpDown throw ArgumentOutOfRangeException, so callers must
        /// pass a default within min..max, such as 120 within 0..3600.
        /// </summary>
        private NumericUpDown MakeNumber(decimal value, decimal min, decimal max, int width)
        {
            return new NumericUpDown
            {
                BackColor = Surface2,
                ForeColor = TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Minimum = min,
                Maximum = max,
                Value = value,
                Width = width,
                Height = 25
            };
        }

        /// <summary>
        /// Every checkbox gets a fixed 100x22 size. Captions longer than that are clipped unless
        /// the caller resizes it, as is done for the license checkbox.
        /// </summary>
        private CheckBox MakeCheckBox(string text, bool value, int x, int y)
        {
            return new CheckBox
            {
                Text = text,
                Checked = value,
                ForeColor = TextPrimary,
                BackColor = Color.Transparent,
                Location = new Point(x, y),
                Size = new Size(100, 22)
            };
        }
    }
}
