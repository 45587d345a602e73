/*
 * Collects an input XML data file, an output path, an optional key file and the sender's contact
 * details, and passes them to IplosEncryptionUtil to produce an encrypted file. The constructor
 * loads settings from IPLOSKrypt.config in the common application data folder and refuses to start
 * if the stored minimum version is newer than the running build. The three "Søk" buttons open file
 * dialogs and write the chosen folder back to the config, so the next dialog opens there. The
 * encrypt button runs a fixed sequence: load keys from the key file if one was picked, validate
 * the fields, check the four stored key settings, save the sender e-mail, then encrypt and show
 * the person count in the status bar. Keys and the required version live only in the config and
 * are read through private properties on each access.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

namespace IPISKrypt
{
	/// <summary>
	/// Windows Form
	/// </summary>
	public class IPISKryptForm : System.Windows.Forms.Form
	{
        #region ipisKryptVersion
        /// <summary>
        /// Shown in the window title and header and passed on to the encryption parameters. It is
        /// separate from CurrentVersion, which is derived from Application.ProductVersion and is
        /// used for the minimum-version check.
        /// </summary>
        private string ipisKryptVersion = "1.4";
        #endregion
        #region Windows Form Designer generated fields
		private System.Windows.Forms.OpenFileDialog iplosFilFinder;
        private System.Windows.Forms.Button krypterBtn;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TextBox txtAvsenderMail;
        private System.Windows.Forms.Label lblAvsenderMail;
        private System.Windows.Forms.Button btnExit;
        private System.Windows.Forms.Label lblHeader;
        /// <summary>
        /// Container the designer uses for non-control components. Dispose releases it if it was
        /// created.
        /// </summary>
        private System.ComponentModel.Container components;
        private System.Windows.Forms.OpenFileDialog nokkelFilFinder;
        private System.Windows.Forms.SaveFileDialog kryptertLagreSted;
        private System.Windows.Forms.Label lblInn;
        private System.Windows.Forms.Button btnSok1;
        private System.Windows.Forms.Button btnSok3;
        private System.Windows.Forms.Button btnSok2;
        private System.Windows.Forms.TextBox txtNokler;
        private System.Windows.Forms.Label lblNokler;
        private System.Windows.Forms.TextBox txtUt;
        private System.Windows.Forms.Label lblUt;
        private System.Windows.Forms.TextBox txtInn;
        private System.Windows.Forms.StatusBar status;
		/// <summary>
		/// Created in lesKonfigurasjon. Every key, directory and version property reads and writes
		/// through it, so any such access before the constructor has loaded it would throw a
		/// NullReferenceException.
		/// </summary>
		private ConfigUtil config;
		private TextBox txtAvsenderTlf;
		private Label label2;
		private TextBox txtAvsenderNavn;
		private Label label1;
        #endregion

        #region IPISKryptForm Constructor
        public IPISKryptForm()
        {
            // Must run before lesKonfigurasjon, which writes to txtAvsenderMail.Text.
            InitializeComponent();
            try
            {
                this.lesKonfigurasjon();
            }
            catch (Exception e)
            {
                // Any failure while loading the config, including a too-old version, is shown
                // here. The exception is then rethrown so construction fails and Main ends the
                // application.
                MessageBox.Show("Lesing av konfigurasjonsfil feilet:\n\n" + e.Message + "\n\nProgrammet vil nå avsluttes.",
                                "Kryptering av IPLOS-data");
                Console.Out.WriteLine(e.StackTrace);
                throw;
            }

            this.Text = string.Format("Kryptering av IPLOS-data (v. {0})", this.ipisKryptVersion);
            lblHeader.Text = string.Format("Kryptering av IPLOS-data (v. {0})", this.ipisKryptVersion);
            // lblHeader ends up with the same text as the window title.
            lblHeader.Text = this.Text;
        }

        #region Private Property CurrentVersion
        /// <summary>
        /// Keeps the first two dot-separated parts of the product version. For "1.5.15.20504", the
        /// first search gives i = 1 + 1 = 2, the second search from 2 finds the dot at 3, and
        /// Substring(0, 3) gives "1.5".
        /// </summary>
        private string CurrentVersion
        {
            get
            {
                string strip = Application.ProductVersion;
                int i = strip.IndexOf(".", 0) + 1;
                // IndexOf returns -1 when there is no dot, so i becomes 0 and a version without
                // any dot is rejected.
                if (i < 1)
                {
                    throw new IPISKryptException("Produktversjon ugyldig. Kontakt leverandør.");
                }
                i = strip.IndexOf(".", i);
                // A version with only one dot, such as "1.5", has no second dot and is also
                // rejected.
                if (i < 1)
                {
                    throw new IPISKryptException("Produktversjon ugyldig. Kontakt leverandør.");
                }
                return strip.Substring(0, i);
            }
        }
        #endregion
        #region Private Method lesKonfigurasjon
        private void lesKonfigurasjon()
        {
            this.config = new ConfigUtil(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IPLOSKrypt.config");
            // Pre-fills the sender e-mail saved by oppdaterKonfigurasjon on an earlier run.
            this.txtAvsenderMail.Text = this.config.ReadSetting("AvsenderMail");

            // A null or blank KrevdVersjon skips the check, so a config with no stored minimum
            // version always starts.
            if (this.reqVersion != null && this.reqVersion.Trim().Length > 0)
            {
                if (!this.versionOK(this.reqVersion))
                {
                    throw new IPISKryptException(
                        "Du må oppgradere IPIS Krypt til minst versjon " + this.reqVersion +
                        ".\n\nGjeldende versjon er " + this.CurrentVersion);
                }
            }
        }
        #endregion

        #region Private Method versionOK
        //
        /// <summary>
        /// required er på formen 1.5, CurrentVersion på formen 1.5.15.20504
        /// </summary>
        /// <returns></returns>
        private bool versionOK(string required)
        {
            try
            {
                // Versions of the form 1.5 are compared part by part, so "1.10" is newer than "1.9".
                Version req, cur;
                if (Version.TryParse(required, out req) && Version.TryParse(this.CurrentVersion, out cur))
                {
                    return req <= cur;
                }
                // Reached when either string does not parse as a Version, for example a single
                // number like "2". The strings are then compared as doubles using the current
                // culture. A parse failure falls into the catch below.
                return Convert.ToDouble(required) <= Convert.ToDouble(this.CurrentVersion);
            }
            catch
            {
                try
                {
                    // Retry with dots replaced by commas for comma-decimal cultures. Only a value
                    // that is not of the form 1.5 gets here, and it is compared as a number. Any
                    // failure here returns false, which callers treat as "too old".
                    return Convert.ToDouble(required.Replace(".", ",")) <= Convert.ToDouble(this.CurrentVersion.Replace(".", ","));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Noe er feil med krevd eller faktisk versjon: \n\n" + ex.Message +
                        "\n\nKontakt leverandør.");
                    // Any failure reports the problem and treats the version as too old, so
                    // lesKonfigurasjon refuses to start and settNyeNokler exits.
                    return false;
                }
            }
        }
        #endregion
        #endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

        /// <summary>
        /// Designer layout. txtInn, txtUt and txtNokler are read-only, so their paths are only set
        /// through the browse buttons' dialogs. The Click and Load handlers below are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IPISKryptForm));
            this.iplosFilFinder = new System.Windows.Forms.OpenFileDialog();
            this.krypterBtn = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.txtAvsenderTlf = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtAvsenderNavn = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnSok3 = new System.Windows.Forms.Button();
            this.btnSok2 = new System.Windows.Forms.Button();
            this.btnSok1 = new System.Windows.Forms.Button();
            this.txtNokler = new System.Windows.Forms.TextBox();
            this.lblNokler = new System.Windows.Forms.Label();
            this.txtUt = new System.Windows.Forms.TextBox();
            this.lblUt = new System.Windows.Forms.Label();
            this.txtInn = new System.Windows.Forms.TextBox();
            this.lblInn = new System.Windows.Forms.Label();
            this.txtAvsenderMail = new System.Windows.Forms.TextBox();
            this.lblAvsenderMail = new System.Windows.Forms.Label();
            this.btnExit = new System.Windows.Forms.Button();
            this.lblHeader = new System.Windows.Forms.Label();
            this.nokkelFilFinder = new System.Windows.Forms.OpenFileDialog();
            this.kryptertLagreSted = new System.Windows.Forms.SaveFileDialog();
            this.status = new System.Windows.Forms.StatusBar();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // krypterBtn
            // 
            this.krypterBtn.Location = new System.Drawing.Point(8, 350);
            this.krypterBtn.Name = "krypterBtn";
            this.krypterBtn.Size = new System.Drawing.Size(112, 23);
            this.krypterBtn.TabIndex = 11;
            this.krypterBtn.Text = "Utfør kryptering";
            this.krypterBtn.Click += new System.EventHandler(this.krypterBtn_Click);
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Controls.Add(this.txtAvsenderTlf);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.txtAvsenderNavn);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.btnSok3);
            this.panel1.Controls.Add(this.btnSok2);
            this.panel1.Controls.Add(this.btnSok1);
            this.panel1.Controls.Add(this.txtNokler);
            this.panel1.Controls.Add(this.lblNokler);
            this.panel1.Controls.Add(this.txtUt);
            this.panel1.Controls.Add(this.lblUt);
            this.panel1.Controls.Add(this.txtInn);
            this.panel1.Controls.Add(this.lblInn);
            this.panel1.Controls.Add(this.txtAvsenderMail);
            this.panel1.Controls.Add(this.lblAvsenderMail);
            this.panel1.Controls.Add(this.krypterBtn);
            this.panel1.Controls.Add(this.btnExit);
            this.panel1.Location = new System.Drawing.Point(8, 56);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(576, 381);
            this.panel1.TabIndex = 1;
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // txtAvsenderTlf
            // 
            this.txtAvsenderTlf.Location = new System.Drawing.Point(8, 313);
            this.txtAvsenderTlf.Name = "txtAvsenderTlf";
            this.txtAvsenderTlf.Size = new System.Drawing.Size(496, 20);
            this.txtAvsenderTlf.TabIndex = 10;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 289);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(399, 24);
            this.label2.TabIndex = 18;
            this.label2.Text = "Telefonnr. til kommunens IPLOS-kontaktperson:";
            // 
            // txtAvsenderNavn
            // 
            this.txtAvsenderNavn.Location = new System.Drawing.Point(8, 258);
            this.txtAvsenderNavn.Name = "txtAvsenderNavn";
            this.txtAvsenderNavn.Size = new System.Drawing.Size(496, 20);
            this.txtAvsenderNavn.TabIndex = 9;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 234);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(399, 24);
            this.label1.TabIndex = 16;
            this.label1.Text = "Navn til kommunens IPLOS-kontaktperson:";
            // 
            // btnSok3
            // 
            this.btnSok3.Location = new System.Drawing.Point(520, 144);
            this.btnSok3.Name = "btnSok3";
            this.btnSok3.Size = new System.Drawing.Size(40, 24);
            this.btnSok3.TabIndex = 7;
            this.btnSok3.Text = "Søk";
            this.btnSok3.Click += new System.EventHandler(this.btnSok3_Click);
            // 
            // btnSok2
            // 
            this.btnSok2.Location = new System.Drawing.Point(520, 88);
            this.btnSok2.Name = "btnSok2";
            this.btnSok2.Size = new System.Drawing.Size(40, 24);
            this.btnSok2.TabIndex = 5;
            this.btnSok2.Text = "Søk";
            this.btnSok2.Click += new System.EventHandler(this.btnSok2_Click);
            // 
            // btnSok1
            // 
            this.btnSok1.Location = new System.Drawing.Point(520, 32);
            this.btnSok1.Name = "btnSok1";
            this.btnSok1.Size = new System.Drawing.Size(40, 24);
            this.btnSok1.TabIndex = 3;
            this.btnSok1.Text = "Søk";
            this.btnSok1.Click += new System.EventHandler(this.btnSok1_Click);
            // 
            // txtNokler
            // 
            this.txtNokler.Location = new System.Drawing.Point(8, 144);
            this.txtNokler.Name = "txtNokler";
            this.txtNokler.ReadOnly = true;
            this.txtNokler.Size = new System.Drawing.Size(496, 20);
            this.txtNokler.TabIndex = 6;
            // 
            // lblNokler
            // 
            this.lblNokler.Location = new System.Drawing.Point(8, 120);
            this.lblNokler.Name = "lblNokler";
            this.lblNokler.Size = new System.Drawing.Size(168, 24);
            this.lblNokler.TabIndex = 14;
            this.lblNokler.Text = "Fil med krypteringsnøkler:";
            // 
            // txtUt
            // 
            this.txtUt.Location = new System.Drawing.Point(8, 88);
            this.txtUt.Name = "txtUt";
            this.txtUt.ReadOnly = true;
            this.txtUt.Size = new System.Drawing.Size(496, 20);
            this.txtUt.TabIndex = 4;
            // 
            // lblUt
            // 
            this.lblUt.Location = new System.Drawing.Point(8, 64);
            this.lblUt.Name = "lblUt";
            this.lblUt.Size = new System.Drawing.Size(168, 24);
            this.lblUt.TabIndex = 12;
            this.lblUt.Text = "Kryptert IPLOS-fil:";
            // 
            // txtInn
            // 
            this.txtInn.Location = new System.Drawing.Point(8, 32);
            this.txtInn.Name = "txtInn";
            this.txtInn.ReadOnly = true;
            this.txtInn.Size = new System.Drawing.Size(496, 20);
            this.txtInn.TabIndex = 2;
            // 
            // lblInn
            // 
            this.lblInn.Location = new System.Drawing.Point(8, 8);
            this.lblInn.Name = "lblInn";
            this.lblInn.Size = new System.Drawing.Size(168, 24);
            this.lblInn.TabIndex = 10;
            this.lblInn.Text = "IPLOS-datafil:";
            // 
            // txtAvsenderMail
            // 
            this.txtAvsenderMail.Location = new System.Drawing.Point(8, 200);
            this.txtAvsenderMail.Name = "txtAvsenderMail";
            this.txtAvsenderMail.Size = new System.Drawing.Size(496, 20);
            this.txtAvsenderMail.TabIndex = 8;
            // 
            // lblAvsenderMail
            // 
            this.lblAvsenderMail.Location = new System.Drawing.Point(8, 176);
            this.lblAvsenderMail.Name = "lblAvsenderMail";
            this.lblAvsenderMail.Size = new System.Drawing.Size(399, 24);
            this.lblAvsenderMail.TabIndex = 6;
            this.lblAvsenderMail.Text = "E-post-adresse til kommunens IPLOS-kontaktperson:";
            // 
            // btnExit
            // 
            this.btnExit.Location = new System.Drawing.Point(392, 350);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(112, 24);
            this.btnExit.TabIndex = 12;
            this.btnExit.Text = "Avslutt";
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // lblHeader
            // 
            this.lblHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblHeader.Location = new System.Drawing.Point(24, 16);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new System.Drawing.Size(544, 24);
            this.lblHeader.TabIndex = 2;
            this.lblHeader.Text = "Kryptering av IPLOS-data";
            this.lblHeader.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // status
            // 
            this.status.Location = new System.Drawing.Point(0, 497);
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(708, 22);
            this.status.SizingGrip = false;
            this.status.TabIndex = 3;
            // 
            // IPISKryptForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(708, 519);
            this.Controls.Add(this.status);
            this.Controls.Add(this.lblHeader);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IPISKryptForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Kryptering av IPLOS-data";
            this.Load += new System.EventHandler(this.IPISKryptForm_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #region IPISKryptForm App Main
        /// <summary>
        /// Windows Forms requires a single-threaded apartment for the common file dialogs this form
        /// opens.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // If the constructor throws, it has already shown its own message, so the exception is
            // swallowed here and the application exits without opening a window.
            try
            {
                Application.Run(new IPISKryptForm());
            }
            catch
            {
                Application.Exit();
            }
        }
        #endregion

        #region IPISKryptForm_Load(object sender, System.EventArgs e)
        /// <summary>
        /// Empty handler. All start-up work happens in the constructor.
        /// </summary>
        private void IPISKryptForm_Load(object sender, System.EventArgs e)
		{
		}
        #endregion

        #region Nøkkelfil
        #region Properties
        #region private nokkelDato
        /// <summary>
        /// Each key property reads the config on every access. Setters trim the value and add it to
        /// the config but do not save, so callers must call SaveConfig afterwards, as settNyeNokler
        /// does once all keys are set.
        /// </summary>
        private string nokkelDato
        {
            get
            {
                return this.config.ReadSetting("NokkelDato");
            }
            set
            {
                this.config.AddSetting("NokkelDato", value.Trim());
            }
        }
        #endregion
        #region private cydeliaNavn
        private string cydeliaNavn
        {
            get
            {
                return this.config.ReadSetting("CydeliaNokkelNavn");
            }
            set
            {
                this.config.AddSetting("CydeliaNokkelNavn", value.Trim());
            }
        }
        #endregion
        #region private cydeliaNokkel
        private string cydeliaNokkel
        {
            get
            {
                return this.config.ReadSetting("CydeliaNokkel");
            }
            set
            {
                this.config.AddSetting("CydeliaNokkel", value.Trim());
            }
        }
        #endregion
        #region private iplosNavn
        private string iplosNavn
        {
            get
            {
                return this.config.ReadSetting("IplosNokkelNavn");
            }
            set
            {
                this.config.AddSetting("IplosNokkelNavn", value.Trim());
            }
        }
        #endregion
        #region private iplosNokkel
        private string iplosNokkel
        {
            get
            {
                return this.config.ReadSetting("IplosNokkel");
            }
            set
            {
                this.config.AddSetting("IplosNokkel", value.Trim());
            }
        }
        #endregion
        #region private reqVersion
        /// <summary>
        /// Minimum version from the key file. settNyeNokler assigns it before the key fields are
        /// validated, and lesKonfigurasjon reads it at start-up.
        /// </summary>
        private string reqVersion
        {
            get
            {
                return this.config.ReadSetting("KrevdVersjon");
            }
            set
            {
                this.config.AddSetting("KrevdVersjon", value.Trim());
            }
        }
        #endregion
        #endregion

        #region Methods
        #region sjekkNokler
        /// <summary>
        /// Runs after settNyeNokler and verifiserParametre, so keys just loaded from a file count.
        /// Any null or whitespace-only key name or key value stops encryption.
        /// </summary>
        private void sjekkNokler()
        {
            if (this.cydeliaNavn == null || this.cydeliaNokkel == null || this.iplosNavn == null || this.iplosNokkel == null || 
                this.cydeliaNavn.Trim().Length < 1 || this.cydeliaNokkel.Trim().Length < 1 || 
                this.iplosNavn.Trim().Length < 1 || this.iplosNokkel.Trim().Length < 1)
            {
                throw new IPISKryptException(
                    "Modulen er ikke korrekt konfigurert.\n\nLegg inn nye nøkler.");
            }
        }
        #endregion
        #endregion
        #endregion

        #region verifiserParametre()
        /// <summary>
        /// Collects every problem into one string, each entry starting with a newline, and throws
        /// once at the end. The user therefore sees all the errors together rather than one per
        /// click.
        /// </summary>
        private void verifiserParametre()
        {
            string feilmelding = "";
            if (this.txtAvsenderMail.Text == null || this.txtAvsenderMail.Text.Trim().Length < 1)
            {
                feilmelding += "\nE-post-adresse må oppgis.";
            }
            else
            {
                // After the '@', either one or more labels each ending in a dot, or a bracketed
                // first three IPv4 octets, must follow. The address then ends in 2–4 letters or
                // 1–3 digits and an optional ']'. For example, "a@b" fails because it has no
                // dotted label.
                Regex RE = new Regex("^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|" +
                    "(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$");
                Match m = RE.Match(this.txtAvsenderMail.Text.Trim());
                if (!m.Success)
                {
                    feilmelding += "\nE-post-adressen er ugyldig.";
                }
            }
            if (string.IsNullOrEmpty(this.txtAvsenderNavn.Text.Trim()))
            {
                feilmelding += "\nNavn må oppgis.";
            }
            if (string.IsNullOrEmpty(this.txtAvsenderTlf.Text.Trim()))
            {
                feilmelding += "\nTelefonnr må oppgis.";
            }
            if (this.txtInn.Text.Trim().Length < 1)
            {
                feilmelding += "\nIPLOS-datafil mangler";
            }
            else if (!File.Exists(this.txtInn.Text))
            {
                feilmelding += "\nIPLOS-datafil finnes ikke";
            }
            if (this.txtUt.Text.Trim().Length < 1)
            {
                feilmelding += "\nKryptert IPLOS-fil mangler";
            }
            else if (this.txtUt.Text.IndexOf("\\") < 0 && this.txtUt.Text.IndexOf("/") < 0)
            {
                feilmelding += "\nUgyldig filnavn for kryptert IPLOS-fil";
            }
            // No key file was chosen. If all four stored keys are present, the user is offered the
            // old keys, but only when no other error has been found, so the prompt is not shown
            // while other fields are still wrong. Otherwise the missing key file becomes an error.
            if (this.txtNokler.Text.Trim().Length < 1)
            {
                // This check tests length without trimming. sjekkNokler, which runs afterwards,
                // also rejects whitespace-only values.
                if (this.cydeliaNavn != null && this.cydeliaNavn.Length > 0 && this.cydeliaNokkel != null && 
                    this.cydeliaNokkel.Length > 0 && this.iplosNavn != null && this.iplosNavn.Length > 0 && 
                    this.iplosNokkel != null && this.iplosNokkel.Length > 0)
                {
                    if (feilmelding.Length < 1)
                    {
                        if (MessageBox.Show("Nøkkelfil ikke valgt.\n\nVil du bruke gamle nøkler?", 
                            "Kryptering av IPLOS-data", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        {
                            feilmelding += "\nFil med krypteringsnøkler mangler";
                        }
                    }
                }
                else
                {
                    feilmelding += "\nFil med krypteringsnøkler mangler";
                }
            }
            if (feilmelding.Length > 0)
            {
                throw new IPISKryptException("Vennligst rett følgende feil:\n" + feilmelding);
            }
        }
        #endregion

        #region oppdaterKonfigurasjon
        //
        // <summary>
        // Oppdater konfigurasjonsfilen ved behov
        // </summary>
        //
        private void oppdaterKonfigurasjon()
        {
            // ReadSetting gives "" for a key that is absent from the config, so on a first run the
            // address is saved here.
            if (!this.config.ReadSetting("AvsenderMail").Equals(this.txtAvsenderMail.Text.Trim()))
            {
                // Saves only when the address has changed, so an unchanged address does not
                // rewrite the config. This runs after validation, so an invalid address is never
                // stored. Name and phone are not written to the config here.
                this.config.AddSetting("AvsenderMail", this.txtAvsenderMail.Text.Trim());
                this.config.SaveConfig();
            }
        }
        #endregion

        #region initiering av IplosFilvelger
        private DialogResult initierIplosFilvelger()
        {
            // A fresh dialog replaces the field on each click. sjekkIplosFilvelger reads FileName
            // from this field, so it must run after this method.
            iplosFilFinder = new OpenFileDialog();
            iplosFilFinder.Title = "Velg IPLOS-fil som skal krypteres";
            string initDir = this.config.ReadSetting("IplosDir");
            if (initDir != null)
            {
                iplosFilFinder.InitialDirectory = initDir;
            }
            iplosFilFinder.Filter = "IPLOS-fil (*.xml)|*.xml";
            return iplosFilFinder.ShowDialog(this);
        }
        #endregion

        #region sjekkIplosFilvelger
        //
        // <summary>
        // Lagrer i konfigurasjonsfilen hvilken katalog som ble valgt
        // og setter tekstfeltet med den valgte filen.
        // </summary>
        // <param name="res">Hvilken knapp som ble trykket</param>
        //
        private void sjekkIplosFilvelger(DialogResult res)
        {
            // Cancel leaves txtInn and the stored folder unchanged.
            if (res != DialogResult.OK)
            {
                return;
            }
            string filename = iplosFilFinder.FileName;
            // The directory is stored with its trailing separator. For example, "C:\\data\\a.xml"
            // is stored as "C:\\data\\". If the path has no separator, i is -1 or 0 and nothing is
            // stored.
            int i = filename.LastIndexOf(Path.DirectorySeparatorChar);
            if (i > 0)
            {
                this.config.AddSetting("IplosDir", filename.Substring(0, i + 1));
                this.config.SaveConfig();
            }
            this.txtInn.Text = filename;
        }
        #endregion

        #region initierKryptFolderVelger
        private DialogResult initierKryptFolderVelger()
        {
            // CheckFileExists is off because the output file normally does not exist yet.
            // CheckPathExists still requires the chosen folder to exist.
            kryptertLagreSted = new SaveFileDialog();
            kryptertLagreSted.Title = "Velg hvor den krypterte IPLOS-filen skal lagres";
            kryptertLagreSted.CheckFileExists = false;
            kryptertLagreSted.CheckPathExists = true;
            kryptertLagreSted.CreatePrompt = false;
            kryptertLagreSted.Filter = "IPLOS-fil (*.xml)|*.xml";
            string initDir = this.config.ReadSetting("KryptDir");
            // The output dialog opens in the last output folder, falling back to the last input
            // folder. ReadSetting gives "" for a setting that is not there.
            if (initDir != "")
            {
                kryptertLagreSted.InitialDirectory = initDir;
            }
            else
            {
                initDir = this.config.ReadSetting("IplosDir");
                // Falls back to the input file's folder when no output folder has been stored yet.
                if (initDir != null)
                {
                    kryptertLagreSted.InitialDirectory = initDir;
                }
            }
            return kryptertLagreSted.ShowDialog(this);
        }
        #endregion
        #region sjekkKryptFolderVelger
        //
        // <summary>
        // Lagrer i konfigurasjonsfilen hvilken katalog som ble valgt
        // og setter tekstfeltet med den valgte filen.
        // </summary>
        // <param name="res">Hvilken knapp som ble trykket</param>
        //
        private void sjekkKryptFolderVelger(DialogResult res)
        {
            if (res != DialogResult.OK)
            {
                // Cancel leaves txtUt and KryptDir unchanged.
                return;
            }
            string filename = kryptertLagreSted.FileName;
            // Here i includes the separator, so "i > 0" is true whenever a separator exists,
            // including at position 0. This differs slightly from the other dialog checks.
            int i = filename.LastIndexOf(Path.DirectorySeparatorChar) + 1;
            if (i > 0)
            {
                this.config.AddSetting("KryptDir", filename.Substring(0, i));
                this.config.SaveConfig();
            }
            this.txtUt.Text = filename;
        }
        #endregion

        #region EncryptAndStoreFile
        //
        // <summary>
        // Krypterer en fil med en CYDELIA nøkkel.
        // Returnerer antall personer i filen.
        // </summary>
        // <returns>Antall personer i filen</returns>
        private int EncryptAndStoreFile()
        {
            // Packs the form fields and the stored keys into one parameter object and returns the
            // person count reported by IplosEncryptionUtil.EncryptAndStoreFile. The source path is
            // used untrimmed, matching the File.Exists check in verifiserParametre, while the
            // destination path is the trimmed FilNavn.
            int antall = 0;
            try
            {
                this.Cursor = Cursors.WaitCursor;

                string srcFile = this.txtInn.Text;
                string dstFile = this.FilNavn;

                IplosEncryptionUtilParamVO vo = new IplosEncryptionUtilParamVO();
                vo.DstFilePath = dstFile;
                vo.IpisKryptVersion = this.ipisKryptVersion;
                vo.IplosKeyNameStr = this.iplosNavn;
                vo.IplosKeyStr = this.iplosNokkel;
                vo.Recipient = "CYDELIA";
                vo.SenderEmailAddress = this.txtAvsenderMail.Text.Trim();
                vo.SenderName = this.txtAvsenderNavn.Text.Trim();
                vo.SenderTlf = this.txtAvsenderTlf.Text.Trim();
                vo.SrcFilePath = srcFile;
                vo.CydeliaKeyNameStr = this.cydeliaNavn;
                vo.CydeliaKeyStr = this.cydeliaNokkel;

                antall = IplosEncryptionUtil.EncryptAndStoreFile(vo);
            }
            catch (XmlException xe)
            {
                // Parses the framework's English mismatched-tag message. The quoted pieces 1, 3
                // and 6 are used as the start tag, its line and the end tag. The text after the
                // last quote, cut at the first comma and with its first 7 characters dropped, is
                // used as the end line. Any index or substring failure is swallowed and falls
                // through to the generic messages below.
                int pos = xe.Message.IndexOf("start tag on line");
                if (pos > -1)
                {
                    string msg = "";
                    try
                    {
                        string[] split = xe.Message.Split('\'');
                        string[] split2 = split[split.Length - 1].Split(',');
                        msg = "Feil i innholdet i IPLOS-fila:\n\nStarten på feltet " + split[1] + " på linje " +
                            split[3] + "\nstemmer ikke med avslutningen: " + split[6] + " på linje " +
                            split2[0].Substring(7);
                    }
                    catch
                    {
                        msg = "";
                    }
                    if (msg != "")
                    {
                        throw new IPISKryptException(msg);
                    }
                }
                // Lower-cased message text that mentions a byte order mark, an invalid character
                // or an invalid root level is reported as an encoding mismatch.
                if (xe.Message.ToLower().IndexOf("unicode byte order mark") > -1 ||
                    xe.Message.ToLower().IndexOf("invalid character") > -1 ||
                    xe.Message.ToLower().IndexOf("root level is invalid") > -1)
                {
                    throw new IPISKryptException("IPLOS-filen er lagret med annen encoding enn innholdet skal tilsi.");
                }
                throw new IPISKryptException("IPLOS-filen har ugyldig innhold (ikke gyldig XML).");
            }
            catch (NullReferenceException ne)
            {
                // Null references raised while the data is processed are reported as invalid
                // content, with the original kept as the inner exception.
                throw new IPISKryptException("IPLOS-filen har ugyldig innhold.", ne);
            }
            catch (IPISKryptException)
            {
                // The component's own exceptions pass through unchanged, so their messages reach
                // the user as written.
                throw;
            }
            catch (Exception ex)
            {
                // Messages starting with "Følgende felt mangler" are treated as missing fields and
                // shown in full. Every other failure is reported as a file that could not be
                // opened.
                if (ex.Message.StartsWith("Følgende felt mangler"))
                {
                    throw new IPISKryptException("IPLOS-filen er mangelfull:\n\n" + ex.Message, ex);
                }
                else
                {
                    throw new IPISKryptException("IPLOS-filen kunne ikke åpnes.", ex);
                }
            }
            finally
            {
                // Restores the normal cursor on success and on every error path.
                this.Cursor = Cursors.Default;
            }
            return antall;
        }
        #endregion

        #region krypterFil
        /// <summary>
        /// Loads the input file with XmlResolver set to null, so external resources such as DTDs
        /// are not fetched. The root must be IPLOS with a versjon attribute. The count is the
        /// number of children of IPLOS minus one; for example, 5 children give 4. All catch blocks
        /// throw, so antall only has to be assigned on the success path.
        /// </summary>
        private XmlDocument krypterFil(out int antall)
		{
			XmlDocument doc = null;
			try
			{
				this.Cursor = Cursors.WaitCursor;
				doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(this.txtInn.Text);
				if (doc["IPLOS"].Attributes["versjon"] == null)
				{
					throw new IPISKryptException("Feil i IPLOS-fila:\n\n\"IPLOS\"-feltet mangler attributten \"versjon\".");
				}
				antall = doc["IPLOS"].ChildNodes.Count - 1;
				return IplosKrypteringsUtil.KrypterFil(
					doc, this.iplosNavn, this.iplosNokkel, this.cydeliaNavn, this.cydeliaNokkel, 
					this.txtAvsenderMail.Text.Trim(), "CYDELIA");
			}
			catch (XmlException xe)
			{
				int pos = xe.Message.IndexOf("start tag on line");
				if (pos > -1)
				{
					string msg = "";
					try
					{
						string[] split = xe.Message.Split('\'');
						string[] split2 = split[split.Length - 1].Split(',');
						msg = "Feil i innholdet i IPLOS-fila:\n\nStarten på feltet " + split[1] + " på linje " + 
							split[3] + "\nstemmer ikke med avslutningen: " + split[6] + " på linje " +
							split2[0].Substring(7);
					}
					catch
					{
						msg = "";
					}
					if (msg != "")
					{
						throw new IPISKryptException(msg);
					}
				}
				if (xe.Message.ToLower().IndexOf("unicode byte order mark") > -1 ||
					xe.Message.ToLower().IndexOf("invalid character") > -1 ||
					xe.Message.ToLower().IndexOf("root level is invalid") > -1)
				{
					throw new IPISKryptException("IPLOS-filen er lagret med annen encoding enn innholdet skal tilsi.");
				}
				throw new IPISKryptException("IPLOS-filen har ugyldig innhold (ikke gyldig XML).");
			}
            catch (NullReferenceException ne)
            {
                // When the document has no IPLOS element, doc["IPLOS"] is null and the attribute
                // lookup throws. That case gets its own message.
                if (doc != null && doc["IPLOS"] == null)
                {
                    throw new IPISKryptException("IPLOS-filen er ugyldig:\n\nFeltet \"IPLOS\" mangler.", ne);
                }
                throw new IPISKryptException("IPLOS-filen har ugyldig innhold.", ne);
            }
            catch (IPISKryptException)
            {
                throw;
            }
            catch (Exception ex)
			{
				if (ex.Message.StartsWith("Følgende felt mangler"))
				{
					throw new IPISKryptException(
						"IPLOS-filen er mangelfull:\n\n" + ex.Message, ex);
				}
				else
				{
					throw new IPISKryptException("IPLOS-filen kunne ikke åpnes.", ex);
				}
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}
		#endregion

		#region lagreKryptertFil
		/// <summary>
		/// Deletes any existing file at the target path and then saves the document. Any failure,
		/// including the delete, becomes one message that shows the path.
		/// </summary>
		private string lagreKryptertFil(XmlDocument fil)
		{
			string navn = "";
			try
			{
				navn = this.FilNavn;
				if (File.Exists(navn))
				{
					File.Delete(navn);
				}
				fil.Save(navn);
				return navn;
			}
			catch
			{
				throw new IPISKryptException(
					"Kunne ikke lagre resultatet - mulig ugyldig filnavn eller " + 
					"manglende rettigheter.\n\n" + navn);
			}
		}
		#endregion

		#region FilNavn
		//
		// <summary>
		// Filbane og navn på den krypterte filen.
		// </summary>
		private string FilNavn
		{
			// The trimmed output path used by EncryptAndStoreFile and lagreKryptertFil.
			get
			{
				return this.txtUt.Text.Trim();
			}
		}
		#endregion

		/// <summary>
		/// The order matters. Keys are loaded first so that validation and sjekkNokler see them,
		/// and the e-mail is saved only after validation passes. Encryption runs last, so nothing
		/// is written if any earlier step throws.
		/// </summary>
		private void krypterBtn_Click(object sender, EventArgs e)
		{
            // Skru på kryptering av begge lag
            DebugManager.EncryptIplosData = true;
            DebugManager.EncryptCydeliaData = true;
			try
			{
				string feedback = "Kryptering startet " + System.DateTime.Now.ToString("HH:mm:ss");
				this.status.Text = feedback + " og kan ta noen minutter. Kvittering kommer når krypteringen er utført...";
				this.settNyeNokler();
				this.verifiserParametre();
				this.sjekkNokler();
				this.oppdaterKonfigurasjon();
                int antall = this.EncryptAndStoreFile();
				this.status.Text = feedback + " - Utført " + System.DateTime.Now.ToString("HH:mm:ss");
                // Picks the singular wording for exactly one person and the plural for any other
                // count, including 0.
                if (antall == 1)
                {
                    this.status.Text = this.status.Text + " - Meldingen inneholder 1 person";
                }
                else
                {
                    this.status.Text = this.status.Text + " - Meldingen inneholder " + antall + " personer";
                }
			}
			catch (IPISKryptException ie)
			{
				// Appended to the "Kryptering startet" text set above, so the status bar shows
				// both the start time and the abort time.
				this.status.Text += " - Avbrutt " + System.DateTime.Now.ToString("HH:mm:ss");
				MessageBox.Show(ie.Message, "Kryptering av IPLOS-data");
			}
			catch (Exception ee)
			{
				this.status.Text += " - Avbrutt " + System.DateTime.Now.ToString("HH:mm:ss");
				MessageBox.Show("Uventet feil: " + ee.Message, "Kryptering av IPLOS-data");
			}
		}

        #region Avslutt programmet
        private void btnExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}
		#endregion

		#region initierNokkelFilFinder
		/// <summary>
		/// Like the input dialog, this replaces the field on each call. btnSok3_Click reads
		/// nokkelFilFinder.FileName after sjekkNokkelFilFinder.
		/// </summary>
		private DialogResult initierNokkelFilFinder()
		{
			nokkelFilFinder = new OpenFileDialog();
			nokkelFilFinder.Title = "Velg krypteringsnøkkelfil";
			string initDir = this.config.ReadSetting("NokkelDir");
			if (initDir != null)
			{
				nokkelFilFinder.InitialDirectory = initDir;
			}
			nokkelFilFinder.Filter = "IPLOS nøkkelfil (*.xml)|*.xml";
			return nokkelFilFinder.ShowDialog(this);
		}
		#endregion
		#region sjekkNokkelFilFinder
		//
		// <summary>
		// Lagrer i konfigurasjonsfilen hvilken katalog som ble valgt.
		// </summary>
		// <param name="res">Hvilken knapp som ble trykket</param>
		//
		private void sjekkNokkelFilFinder(DialogResult res)
		{
			// Cancel throws the sentinel message "AVBRYT". btnSok3_Click recognises it and returns
			// silently, leaving txtNokler unchanged.
			if (res != DialogResult.OK)
			{
				throw new IPISKryptException(
					"AVBRYT");
			}
			string filename = nokkelFilFinder.FileName;
			// Stores the folder including its trailing separator, as sjekkIplosFilvelger does for
			// IplosDir.
			int i = filename.LastIndexOf(Path.DirectorySeparatorChar);
			if (i > 0)
			{
				this.config.AddSetting("NokkelDir", filename.Substring(0, i + 1));
				this.config.SaveConfig();
			}
		}
		#endregion

		#region settNyeNokler
		/// <summary>
		/// A blank key-file field keeps the stored keys. Otherwise the file is reloaded on every
		/// encrypt click. It expects the root IpisNokkelSett with a Dato attribute and the children
		/// CydeliaNokkel and IplosNokkel, each with a Navn attribute and the key as text, plus
		/// MinsteVersjon. A missing element makes an indexer return null and throw, which the
		/// handler below reports as a damaged file.
		/// </summary>
		private void settNyeNokler()
		{
			if (this.txtNokler.Text.Trim().Length < 1)
			{
				return;
			}
			try
			{
                XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(this.txtNokler.Text);
				string dato = doc["IpisNokkelSett"].GetAttribute("Dato");
				string cydeliaNavn = doc["IpisNokkelSett"]["CydeliaNokkel"].GetAttribute("Navn");
                string cydelia = doc["IpisNokkelSett"]["CydeliaNokkel"].InnerText;
				string iplosNavn = doc["IpisNokkelSett"]["IplosNokkel"].GetAttribute("Navn");
                string iplos = doc["IpisNokkelSett"]["IplosNokkel"].InnerText;
                this.reqVersion = doc["IpisNokkelSett"]["MinsteVersjon"].InnerText;
				// GetAttribute returns an empty string for a missing attribute, so the length
				// checks are what catch an absent Navn.
				if (cydeliaNavn == null || cydeliaNavn.Trim().Length < 1)
				{
					throw new IPISKryptException("Ugyldig fil: CYDELIA nøkkelnavn mangler.");
				}
				if (cydelia == null || cydelia.Trim().Length < 1)
				{
					throw new IPISKryptException("Ugyldig fil: CYDELIA nøkkel mangler.");
				}
				if (iplosNavn == null || iplosNavn.Trim().Length < 1)
				{
					throw new IPISKryptException("Ugyldig fil: IPLOS nøkkelnavn mangler.");
				}
				if (iplos == null || iplos.Trim().Length < 1)
				{
					throw new IPISKryptException("Ugyldig fil: IPLOS nøkkel mangler.");
				}
				this.nokkelDato = dato;
				this.cydeliaNavn = cydeliaNavn;
				this.cydeliaNokkel = cydelia;
				this.iplosNavn = iplosNavn;
				this.iplosNokkel = iplos;
				// Saved only after all four values pass, so a rejected key file does not replace
				// the stored keys.
				this.config.SaveConfig();
                // Checked after saving, so the new keys and KrevdVersjon stay stored and
                // lesKonfigurasjon checks the version again at the next start.
                if (!this.versionOK(this.reqVersion))
                {
                    Application.Exit();
                    // The second argument sets ExitApplication. btnSok3_Click checks
                    // that flag, but settNyeNokler is only called from krypterBtn_Click, which
                    // shows the message and does not check it. Application.Exit above has already
                    // been requested.
                    throw new IPISKryptException("Nye nøkler ble laget, men Kryptering av IPLOS-data må oppgraderes " + 
                        "til minst versjon " + this.reqVersion + ".\n\nApplikasjonen vil nå avsluttes.", true);
                }
			}
			catch (IPISKryptException)
			{
				throw;
			}
			catch (XmlException xe)
			{
				// A byte-order-mark problem gets its own encoding message. Any other XML error is
				// reported as an invalid format.
				if (xe.Message.ToLower().IndexOf("byte order mark") > -1)
				{
					throw new IPISKryptException(
						"Nøkkelfilen er lagret med feil encoding.");
				}
				throw new IPISKryptException(
					"Formatet på nøkkelfilen synes å være ugyldig (ikke gyldig XML).", xe);
			}
			catch (NullReferenceException ne)
			{
				// Usually caused by a misspelled or missing element name, because the indexers
				// above return null.
				throw new IPISKryptException(
					"Nøkkelfilen kan være skadd. Trolig er et eller flere feltnavn " +
					"skrevet feil, eller mangler.", ne);
			}
			catch (Exception ee)
			{
				// Any other failure becomes a generic message about the key file, with the
				// original kept as the inner exception.
				throw new IPISKryptException(
					"Nøkkelfilen inneholder ikke det som er forventet. Den kan være skadd.", ee);
			}
		}
		#endregion

        #region Søke-knapp for ipis-fil
        /// <summary>
        /// Opens the input dialog, then stores the folder and fills txtInn if the user pressed OK.
        /// </summary>
        private void btnSok1_Click(object sender, EventArgs e)
        {
            DialogResult resultat = this.initierIplosFilvelger();
            this.sjekkIplosFilvelger(resultat);
        }
        #endregion

        #region Søke-knapp for krypteringsfilresultat
        /// <summary>
        /// Same flow for the output path, storing KryptDir and filling txtUt.
        /// </summary>
        private void btnSok2_Click(object sender, EventArgs e)
        {
            DialogResult resultat = this.initierKryptFolderVelger();
            this.sjekkKryptFolderVelger(resultat);
        }
        #endregion

        #region Søke-knapp for krypteringsnøkkelfil
        private void btnSok3_Click(object sender, EventArgs e)
        {
            try
            {
                DialogResult resultat = this.initierNokkelFilFinder();
                this.sjekkNokkelFilFinder(resultat);
                // Only the path is stored here. The keys themselves are read and validated when
                // encryption starts.
                this.txtNokler.Text = nokkelFilFinder.FileName;
            }
            catch (IPISKryptException ie)
            {
                if (ie.Message.Equals("AVBRYT"))
                {
                    return;
                }
                MessageBox.Show(ie.Message, "Kryptering av IPLOS-data");
                // Exits when the exception was created with the exit flag set.
                if (ie.ExitApplication)
                {
                    Application.Exit();
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show("Uventet feil: " + ee.Message, "Kryptering av IPLOS-data");
            }
        }
        #endregion

        /// <summary>
        /// Empty handler wired by the designer. The panel paints with its default behaviour.
        /// </summary>
        private void panel1_Paint(object sender, PaintEventArgs e)
        {

        }
    }
}
