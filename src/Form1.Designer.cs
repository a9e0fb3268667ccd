namespace App1
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            topBar1 = new TopBar();
            sideNav1 = new SideNav();
            contentPanel = new Panel();
            contentPanel.SuspendLayout();
            SuspendLayout();
            // 
            // topBar1
            // 
            topBar1.Dock = DockStyle.Top;
            topBar1.Location = new Point(0, 0);
            topBar1.Name = "topBar1";
            topBar1.Size = new Size(1028, 61);
            topBar1.TabIndex = 0;
            // 
            // sideNav1
            // 
            sideNav1.Dock = DockStyle.Left;
            sideNav1.Location = new Point(0, 61);
            sideNav1.Name = "sideNav1";
            sideNav1.Size = new Size(210, 688);
            sideNav1.TabIndex = 1;
            // 
            // contentPanel
            // 
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.Location = new Point(210, 61);
            contentPanel.Name = "contentPanel";
            contentPanel.Size = new Size(818, 688);
            contentPanel.TabIndex = 2;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Theme.Bg;
            ClientSize = new Size(1028, 749);
            Controls.Add(contentPanel);
            Controls.Add(sideNav1);
            Controls.Add(topBar1);
            MinimumSize = new Size(900, 620);
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "EduGestionAR - Sistema Gestion Escolar (DEMO)";
            WindowState = FormWindowState.Maximized;
            contentPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private TopBar topBar1;
        private SideNav sideNav1;
        private Panel contentPanel;
        private AlumnosSectionView alumnosSection1;
        private NotasView notasView1;
        private MateriasView materiasView1;
        private DocentesView docentesView1;
    }
}
