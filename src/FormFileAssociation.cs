/*
 * Lets the user pick which image file extensions open with Mview21, then records those choices
 * under HKEY_CLASSES_ROOT. When the form is built it fills the extension list and ticks each
 * checkbox from the extension's current default value. It also writes a Mview21Net<ext> entry,
 * with an open command and an icon, for every listed extension. The extension keys themselves
 * change only when OK is pressed, using the checkbox states as the shared record between that
 * first read and the later write. Several extensions share one checkbox, so the order of the list
 * matters.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace FileAssociation
{
    public class FormFileAssociation : Form
    {
        /// <summary>
        /// Used only to send BCM_SETSHIELD to the OK button in InitForm.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wp, IntPtr lp);
        /// <summary>
        /// Button message that, with lParam 1, makes the button draw the elevation shield next to
        /// its text.
        /// </summary>
        const int BCM_SETSHIELD = 0x160C;

        [DllImport("Shell32.dll")]
        public static extern IntPtr ShellExecute(
            IntPtr hwnd,
            String lpOperation,
            String lpFile,
            String lpParameters,
            String lpDirectory,
            Int32 nShowCmd);


        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds components, so the check keeps
            // Dispose from failing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.chkBMP = new System.Windows.Forms.CheckBox();
            this.chkJPG = new System.Windows.Forms.CheckBox();
            this.chkGIF = new System.Windows.Forms.CheckBox();
            this.chkTIFF = new System.Windows.Forms.CheckBox();
            this.chkPNG = new System.Windows.Forms.CheckBox();
            this.chkJPEG2000 = new System.Windows.Forms.CheckBox();
            this.chkPCX = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // chkBMP
            // 
            this.chkBMP.AutoSize = true;
            this.chkBMP.Location = new System.Drawing.Point(14, 35);
            this.chkBMP.Name = "chkBMP";
            this.chkBMP.Size = new System.Drawing.Size(48, 16);
            this.chkBMP.TabIndex = 0;
            this.chkBMP.Text = "BMP";
            this.chkBMP.UseVisualStyleBackColor = true;
            // 
            // chkJPG
            // 
            this.chkJPG.AutoSize = true;
            this.chkJPG.Location = new System.Drawing.Point(14, 57);
            this.chkJPG.Name = "chkJPG";
            this.chkJPG.Size = new System.Drawing.Size(83, 16);
            this.chkJPG.TabIndex = 1;
            this.chkJPG.Text = "JPEG，JPG";
            this.chkJPG.UseVisualStyleBackColor = true;
            // 
            // chkGIF
            // 
            this.chkGIF.AutoSize = true;
            this.chkGIF.Location = new System.Drawing.Point(130, 35);
            this.chkGIF.Name = "chkGIF";
            this.chkGIF.Size = new System.Drawing.Size(42, 16);
            this.chkGIF.TabIndex = 2;
            this.chkGIF.Text = "GIF";
            this.chkGIF.UseVisualStyleBackColor = true;
            // 
            // chkTIFF
            // 
            this.chkTIFF.AutoSize = true;
            this.chkTIFF.Location = new System.Drawing.Point(130, 57);
            this.chkTIFF.Name = "chkTIFF";
            this.chkTIFF.Size = new System.Drawing.Size(73, 16);
            this.chkTIFF.TabIndex = 3;
            this.chkTIFF.Text = "TIF，TIFF";
            this.chkTIFF.UseVisualStyleBackColor = true;
            // 
            // chkPNG
            // 
            this.chkPNG.AutoSize = true;
            this.chkPNG.Location = new System.Drawing.Point(253, 35);
            this.chkPNG.Name = "chkPNG";
            this.chkPNG.Size = new System.Drawing.Size(47, 16);
            this.chkPNG.TabIndex = 4;
            this.chkPNG.Text = "PNG";
            this.chkPNG.UseVisualStyleBackColor = true;
            // 
            // chkJPEG2000
            // 
            this.chkJPEG2000.AutoSize = true;
            this.chkJPEG2000.Location = new System.Drawing.Point(253, 57);
            this.chkJPEG2000.Name = "chkJPEG2000";
            this.chkJPEG2000.Size = new System.Drawing.Size(77, 16);
            this.chkJPEG2000.TabIndex = 5;
            this.chkJPEG2000.Text = "JPEG2000";
            this.chkJPEG2000.UseVisualStyleBackColor = true;
            // 
            // chkPCX
            // 
            this.chkPCX.AutoSize = true;
            this.chkPCX.Location = new System.Drawing.Point(14, 79);
            this.chkPCX.Name = "chkPCX";
            this.chkPCX.Size = new System.Drawing.Size(46, 16);
            this.chkPCX.TabIndex = 6;
            this.chkPCX.Text = "PCX";
            this.chkPCX.UseVisualStyleBackColor = true;
            this.chkPCX.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(326, 12);
            this.label1.TabIndex = 10;
            this.label1.Text = "Mview21を既定のプログラムに設定するファイルの種類を設定します。";
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(201, 79);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 11;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(282, 79);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FormFileAssociation
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(361, 110);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.chkPCX);
            this.Controls.Add(this.chkJPEG2000);
            this.Controls.Add(this.chkPNG);
            this.Controls.Add(this.chkTIFF);
            this.Controls.Add(this.chkGIF);
            this.Controls.Add(this.chkJPG);
            this.Controls.Add(this.chkBMP);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormFileAssociation";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ファイルの関連付け";
            this.Load += new System.EventHandler(this.FormFileAssociation_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components = null;
        private CheckBox chkBMP;
        private CheckBox chkJPG;
        private CheckBox chkGIF;
        private CheckBox chkTIFF;
        private CheckBox chkPNG;
        private CheckBox chkJPEG2000;
        private CheckBox chkPCX;
        private Label label1;
        private Button btnOK;
        private Button btnCancel;
        public List<String> SetFileType = new List<string>();

        /// <summary>
        /// Extensions without a leading dot, filled once in the constructor; members of one
        /// checkbox group must stay next to each other for the early return in
        /// CheckFileAssociatedCond to work.
        /// </summary>
        private List<string> extList = new List<string>();


        /// <summary>
        /// InitializeComponent must run first because InitForm reads and sets the checkboxes;
        /// SetAppExtentionsRegistry runs on every construction, so the Mview21Net entries are
        /// rewritten each time the dialog opens, even if the user then cancels.
        /// </summary>
        public FormFileAssociation()
        {
            InitializeComponent();

            InitImageExtentionsList();
            InitForm();
            SetAppExtentionsRegistry();
        }

        /// <summary>
        /// 画像ファイル用の拡張子リストを初期化
        /// </summary>
        private void InitImageExtentionsList()
        {
            extList.Add("bmp");
            extList.Add("gif");
            // jpeg/jpg, tif/tiff and the four JPEG 2000 extensions each map to one shared
            // checkbox.
            extList.Add("jpeg");
            extList.Add("jpg");
            extList.Add("tif");
            extList.Add("tiff");
            extList.Add("png");
            extList.Add("jp2");
            extList.Add("j2k");
            extList.Add("jpc");
            extList.Add("j2c");
        }

        /// <summary>
        /// フォームを初期化する
        /// </summary>
        private void InitForm()
        {
            btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;    //シールド表示のためシステムスタイルに
            // Reading btnOK.Handle creates the button's window if it does not exist yet, so the
            // message reaches a real control.
            SendMessage(btnOK.Handle, BCM_SETSHIELD, (IntPtr)0, (IntPtr)1);
            bool flg = false;

            foreach (string ext in extList)
            {
                // Example: if .jpeg is associated and .jpg is not, "jpeg" ticks chkJPG, and "jpg"
                // then returns true early, so the box stays ticked instead of being cleared.
                flg = CheckFileAssociatedCond(ext);
                SetCheckBoxChecked(ext, flg);
            }
        }

        /// <summary>
        /// チェックボックスを選択状態にする
        /// </summary>
        /// <param name="ext">チェックボックスを選択する拡張子の文字列</param>
        /// <param name="flg">選択必要なら true 、不要なら false</param>
        private void SetCheckBoxChecked(string ext, bool flg)
        {
            // bmp, gif and png each own a box; extensions not listed fall to default and change
            // nothing.
            switch (ext)
            {
                case "bmp":
                    this.chkBMP.Checked = flg;
                    break;

                case "gif":
                    this.chkGIF.Checked = flg;
                    break;

                case "jpg":
                case "jpeg":
                    this.chkJPG.Checked = flg;
                    break;

                case "png":
                    this.chkPNG.Checked = flg;
                    break;

                case "tif":
                case "tiff":
                    this.chkTIFF.Checked = flg;
                    break;

                case "jp2":
                case "j2k":
                case "jpc":
                case "j2c":
                    this.chkJPEG2000.Checked = flg;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// 特定拡張子の画像ファイルの関連付けアプリケーションがMview21であるかをチェックする。
        /// </summary>
        /// <param name="ext">関連付け状態を調べる拡張子の文字列</param>
        /// <returns>Mview21と関連付けられている場合に true を、それ以外は false を返す。</returns>
        private bool CheckFileAssociatedCond(string ext)
        {
            // For shared groups an already ticked box means some earlier extension of the group is
            // associated, so the registry is not read.
            switch (ext)
            {
                case "tif":
                case "tiff":
                    if (this.chkTIFF.Checked)
                    {
                        return true;
                    }
                    break;

                case "jpg":
                case "jpeg":
                    if (this.chkJPG.Checked)
                    {
                        return true;
                    }
                    break;

                case "jp2":
                case "jpc":
                case "j2k":
                case "j2c":
                    if (this.chkJPEG2000.Checked)
                    {
                        return true;
                    }
                    break;

                default: break;
            }

            bool retFlg = false;

            // The default value of HKCR\.ext names the program entry the extension currently uses;
            // a missing key counts as not associated.
            RegistryKey rk = Registry.ClassesRoot.OpenSubKey("." + ext);
            if (rk == null)
                return false;

            string regData = (string)rk.GetValue("");

            // A missing or empty value becomes empty so the StartsWith checks below run and return
            // false.
            if (string.IsNullOrEmpty(regData))
                regData = string.Empty;

            // Both the dotted and the Net spellings count as Mview21.
            if (regData.StartsWith("Mview21.net")
                || regData.StartsWith("Mview21Net"))
            {
                retFlg = true;
            }

            rk.Close();

            return retFlg;
        }

        /// <summary>
        /// 選択されたチェックボックスの拡張子に関連付けを行う処理
        /// </summary>
        private void SetAppExtentionsRegistry()
        {
            // The open command and the icon files are all taken from the entry executable's
            // directory.
            string modulePath = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetEntryAssembly().Location
                );

            foreach (string ext in extList)
            {
                string aliasName = ext;

                // The alias picks the icon file; bmp, gif and png get an empty alias and so share
                // Penguin.ico.
                switch (aliasName)
                {
                    case "tif":
                    case "tiff":
                        aliasName = "tiff";
                        break;

                    case "jp2":
                    case "j2k":
                    case "jpc":
                    case "j2c":
                        aliasName = "jpeg2000";
                        break;

                    case "jpeg":
                    case "jpg":
                        aliasName = "jpg";
                        break;

                    default:
                        aliasName = "";
                        break;
                }

                // For directory D this yields "D\Mview21.net.exe" %1 with the path in quotes; the
                // shell puts the opened file's path in place of %1.
                string regOpenData = "\"" +
                modulePath + @"\Mview21.net.exe"" %1";
                string iconFilePath = string.Empty;
                if (string.IsNullOrEmpty(aliasName))
                {
                    iconFilePath = modulePath + @"\Penguin.ico";
                }
                else
                {
                    //拡張子の別名に関連付いているアイコンを表示させる
                    iconFilePath = modulePath + @"\Penguin_" + aliasName + ".ico";
                }


                int iconIndex = 0;

                // One entry per extension, e.g. Mview21Netjpg and Mview21Netjpeg, even when they
                // share a checkbox.
                string subKeyName = "Mview21Net" + ext;
                RegistryKey rk = Registry.ClassesRoot.OpenSubKey(subKeyName);
                if (rk == null)
                    rk = Registry.ClassesRoot.CreateSubKey(subKeyName);

                if (rk == null)
                    continue;

                RegistryKey rkParent = rk;
                // If creating shell\open throws, the key is opened again with write access
                // instead.
                try
                {
                    rk = rk.CreateSubKey(
                        @"shell\open",
                        RegistryKeyPermissionCheck.ReadWriteSubTree
                    );
                }
                catch (Exception ex)
                {
                    //例外発生時は指定を上書きにして再度オープン
                    rk = rk.OpenSubKey(@"shell\open", true);

                }
                // The parent handle is closed only after the child key has been obtained from it.
                rkParent.Close();

                // Text of the open verb in the context menu; &O makes O its access key.
                rk.SetValue("", "Mview21で開く(&O)");
                rkParent = rk;
                try
                {
                    rk = rk.CreateSubKey(
                        "command",
                        RegistryKeyPermissionCheck.ReadWriteSubTree
                    );
                }
                catch (Exception ex)
                {
                    //例外発生時は指定を上書きにして再度オープン
                    rk = rk.OpenSubKey("command", true);

                }
                rkParent.Close();
                rk.SetValue("", regOpenData);
                rk.Close();

                // DefaultIcon is written directly under the Mview21Net entry, using the same
                // create-then-open pattern.
                RegistryKey rkDefIcon;
                try
                {
                    rkDefIcon = Registry.ClassesRoot.CreateSubKey(
                        subKeyName + @"\DefaultIcon",
                        RegistryKeyPermissionCheck.ReadWriteSubTree
                    );
                }
                catch (Exception ex)
                {
                    //例外発生時は指定を上書きにして再度オープン
                    rkDefIcon = Registry.ClassesRoot.OpenSubKey(
                        subKeyName + @"\DefaultIcon",
                        true);
                }

                // Example value: D\Penguin_jpeg2000.ico,0, where 0 is the icon index inside the
                // file.
                rkDefIcon.SetValue("", iconFilePath + "," + iconIndex.ToString());
                rkDefIcon.Close();
            }
        }

        /// <summary>
        /// 拡張子に関連付けられた画像ビューワを設定する
        /// </summary>
        private void SetExtentionsRegistry()
        {
            // Each extension gets its own try block, so an exception on one extension skips only
            // that extension and the loop goes on.
            string aliasName;
            foreach (string ext in extList)
            {
                aliasName = ext;
                switch (aliasName)
                {
                    case "tif":
                    case "tiff":
                        aliasName = "tiff";
                        break;

                    case "jp2":
                    case "j2k":
                    case "jpc":
                    case "j2c":
                        aliasName = "jpeg2000";
                        break;

                    case "jpg":
                    case "jpeg":
                        aliasName = "jpg";
                        break;

                    default:
                        break;
                    
                }

                // Example: "jp2" becomes alias "jpeg2000" and name chkJPEG2000; "bmp" keeps its
                // own name and gives chkBMP.
                string chkName = "chk" + aliasName.ToUpper();
                string extKeyName = "." + ext;
                try
                {
                    RegistryKey rk;
                    try
                    {
                        rk = Registry.ClassesRoot.CreateSubKey(extKeyName);
                    }
                    catch (Exception ex)
                    {
                        //例外の際には指定を上書きにして再オープン
                        rk = Registry.ClassesRoot.OpenSubKey(extKeyName, true);
                    }

                    string regData = (string)rk.GetValue("");

                    if (string.IsNullOrEmpty(regData))
                    {
                        regData = string.Empty;
                    }

                    // A value still using the dotted spelling is moved to the Mview21Net entry
                    // first; regData keeps the old text for the checks below.
                    if (regData.StartsWith("Mview21.net"))
                    {
                        rk.SetValue("", "Mview21Net" + ext);
                    }

                    //画像フォーマットのチェックボックスが存在しない時は次の拡張子へ
                    CheckBox chk = (CheckBox)this.Controls[chkName];
                    // Controls looks controls up by their Name; a name with no matching checkbox
                    // gives null.
                    if (chk == null)
                        continue;

                    // A ticked box points the extension at its Mview21Net entry. An unticked box
                    // that still points at Mview21 is moved to Paint, and other programs are left
                    // alone.
                    if (chk.Checked)
                    {
                        //チェックボックスがチェックされている場合
                        if (regData != "Mview21Net" + ext)
                        {
                            //Mview21Netでない場合は、Mview21Netへの関連付けを行う
                            rk.SetValue("", "Mview21Net" + ext);
                        }
                    }
                    else
                    {
                        //チェックボックスがチェックされていない場合
                        if (regData.StartsWith("Mview21.net")
                            || regData.StartsWith("Mview21Net"))
                        {
                            //Mview21.netやMview21Netに関連付けられているのに、チェックボックスがチェックされていない場合は、
                            //ペイントへの関連付けを行う
                            rk.SetValue("", @"Applications\mspaint.exe");
                        }
                    }
                    rk.Close();
                }
                catch
                {
                    //何もしない
                }
            }
        }

        /// <summary>
        /// OKボタンが押された時の処理
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">発生したイベント</param>
        private void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // Registry errors are only printed to the console; the dialog still closes with
                // OK.
                SetExtentionsRegistry();
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// キャンセルボタンが押された時の処理
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">発生したイベント</param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// コントロール画面ロード時のイベント
        /// </summary>
        /// <param name="sender">イベントを発生させたオブジェクト</param>
        /// <param name="e">発生したイベント</param>
        private void FormFileAssociation_Load(object sender, EventArgs e)
        {
            // Keeps the dialog above other windows while it is open.
            this.TopMost = true;
        }
    }
}
