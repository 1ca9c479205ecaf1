/*
 * Windows form that drives a firmware update of a connected device. The start button runs
 * OnUpdate, which connects, reads the board, loader and software versions and rejects unsupported
 * boards. It then writes each checked image in turn: the program image through CUpdateMcuFlash and
 * the configuration images through CUpdateDataFlash, all sharing the form's UCom link. Each image
 * run loads its data from embedded resources into a new CUpdateConfig and shows progress in the
 * progress bar. It reports its outcome in the list box and a message box. Trace text from the link
 * and the writers goes to the debug output.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;

namespace serial {
  public partial class Form1 : Form {

    private Button button1;
    private System.ComponentModel.IContainer components;
    private Timer timer1;
    private Button button2;
    private Button button3;
    private ProgressBar progressBar1;
    private ListBox listBox1;
    private CheckBox checkBox1;
    private CheckBox checkBox2;
    private CheckBox checkBox3;
    private CheckBox checkBox4;
    private Button button4;

    private CUpdateConfig UpdateConfig;
    public CUCom UCom;

    public Form1() {
      // constructed stays false if anything below throws, so the finally block disposes the
      // half-built form before the exception propagates.
      bool constructed = false;
      try {
        InitializeComponent();
        UpdateConfig = new CUpdateConfig();
        UCom = new CUCom();
        UCom.messenger.WriteLineHandler += OnUComTracer;
        UCom.messenger.mode = UpdateConfig.debug_level;
        // In end-user mode the program image and configurations 2 and 3 are forced on and cannot
        // be unchecked. Configuration 1 stays off because its box is disabled in the designer.
        if( UpdateConfig.enduser_updater == true ) {
          checkBox1.Checked = true;
          checkBox1.AutoCheck = false;
          checkBox3.Checked = true;
          checkBox3.AutoCheck = false;
          checkBox4.Checked = true;
          checkBox4.AutoCheck = false;
        }
        PrintWelcomeMessage();
        constructed = true;
      } finally {
        if( !constructed ) {
          base.Dispose( true );
        }
      }
    }
    /// <summary>
    /// Disposes the designer container and then the base form, and the finally block makes the base
    /// dispose run even if the container throws.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        try {
          if( components != null ) {
            components.Dispose();
          }
        } finally {
          base.Dispose( true );
        }
      } else {
        base.Dispose( false );
      }
    }

    public void PrintWelcomeMessage() {
      listBox1.Items.Clear();
      listBox1.Items.Add( "Добро пожаловать !" );
      listBox1.Items.Add( "==================" );
      listBox1.Items.Add( "Эта программа поможет Вам выполнить" );
      listBox1.Items.Add( "обновление микропрограммного" );
      listBox1.Items.Add( "обеспечения приборов серии NORVARIO" );
      listBox1.Items.Add( "до версии xxx.yyy." + UpdateConfig.new_sft_version );
      listBox1.Items.Add( "=================" );
      listBox1.Items.Add( "Выполните следующие операции: " );
      listBox1.Items.Add( "1. Подключите прибор к компьютеру " );
      listBox1.Items.Add( "2. Включите прибор " );
      listBox1.Items.Add( "3. Войдите в режим обновления ПО " );
      listBox1.Items.Add( "4. Нажмите кнопку <<Начать обновление>> " );
    }

    /// <summary>
    /// The update run of "Начать обновление": finds the board, refuses one whose PCB or loader
    /// version is not supported, writes the checked images and closes the link.
    /// </summary>
    private unsafe void OnUpdate() {
      // The versions are filled through pointers to these locals, and taking their addresses is
      // why the method is unsafe.
      int pcb_ver, ldr_ver, sft_ver;
      string error = null;
      if( UCom.UComConnect() != 0 ) {
        error = "Прибор не найден !";
      } else if( UCom.CmdGetDeviceInfo( &pcb_ver, &ldr_ver, &sft_ver ) != 0 ) {
        error = "Невозможно прочитать версию прибора !";
      } else if( !UpdateConfig.IsCompatiblePcb( pcb_ver ) ) {
        error = "Данная версия платы не поддерживается !";
      } else if( !UpdateConfig.IsCompatibleLdr( ldr_ver ) ) {
        error = "Данная версия загрузчика не поддерживается !";
      }
      if( error != null ) {
        // Closes the link where the board was found; without a link it does nothing.
        UCom.UComDisconnect();
        listBox1.Items.Add( error );
        MessageBox.Show( error, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );
        return;
      }
      // The images are written in this order and independently: each update method reports its own
      // result and returns nothing, so a failure in one does not stop the next checked image.
      if( checkBox1.Checked ) {
        OnMcuFlashUpdate();
      }
      if( checkBox2.Checked ) {
        OnDataFlashUpdate( 1 );
      }
      if( checkBox3.Checked ) {
        OnDataFlashUpdate( 2 );
      }
      if( checkBox4.Checked ) {
        OnDataFlashUpdate( 3 );
      }
      UCom.UComDisconnect();
    }

    private void OnMcuFlashUpdate() {
      byte err_code;
      CUpdateMcuFlash update_mcu_flash = null;

      // A new CUpdateConfig is created for each run, so the image buffer is loaded from the
      // resource again every time.
      CUpdateConfig update_config = null;
      update_config = new CUpdateConfig();
      err_code = update_config.UpdateMcuProgInit();
      update_mcu_flash = new CUpdateMcuFlash();
      update_mcu_flash.UCom = UCom;
      update_mcu_flash.messenger.WriteLineHandler += OnUpdateMcuFlashTracer;
      update_mcu_flash.messenger.mode = update_config.debug_level;
      if( err_code == 0 ) {
        listBox1.Items.Add( "Выполняется запись микропрограммы..." );
        listBox1.Refresh();
        err_code = update_mcu_flash.Start( update_config.mcu_prog_data, update_config.mcu_prog_data_size );
      }
      // Any nonzero code from loading or Start is reduced to 1, and a nonzero code skips the step
      // loop and Finish.
      if( err_code != 0 ) {
        err_code = 1;
      }
      if( err_code == 0 ) {
        // The bar shows completed steps: with 3 steps it reads 1, 2 and 3 after each successful
        // Step, and it stops where a failure occurs.
        progressBar1.Maximum = update_mcu_flash.steps_total;
        while( err_code == 0 && update_mcu_flash.steps_remains > 0 ) {
          err_code = update_mcu_flash.Step();
          progressBar1.Value = update_mcu_flash.steps_total - update_mcu_flash.steps_remains;
        }
        if( err_code != 0 ) {
          listBox1.Items.Add( "Ошибка передачи данных !" );
          MessageBox.Show( "Ошибка передачи данных !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );
        }
      }
      if( err_code == 0 ) {
        err_code = update_mcu_flash.Finish( update_config.new_sft_version );
      }
      // The reset requests go through a separate data flash writer on the same link. With the
      // default config both switches are false, so neither flag is sent.
      CUpdateDataFlash update_data_flash = null;
      update_data_flash = new CUpdateDataFlash();
      update_data_flash.UCom = UCom;
      update_data_flash.messenger.WriteLineHandler += OnUpdateDataFlashTracer;
      update_data_flash.messenger.mode = update_config.debug_level;
      // The reset requests are sent only after a successful firmware write; a failure skips them
      // and is what the final message reports.
      if( err_code == 0 && update_config.request_reset_adv_user_settings ) {
        err_code = update_data_flash.SetFlag1( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST );
      }
      if( err_code == 0 && update_config.request_reset_user_settings ) {
        err_code = update_data_flash.SetFlag2( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST );
      }
      if( err_code == 0 ) {
        listBox1.Items.Add( "Операция успешно завершена" );
      } else {
        listBox1.Items.Add( "Невозможно выполнить обновление !" );
        MessageBox.Show( "Невозможно выполнить обновление !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );
      }
    }
    private void OnDataFlashUpdate( byte _cfg_n ) {
      byte err_code;
      CUpdateDataFlash update_data_flash = null;

      CUpdateConfig update_config = null;
      update_config = new CUpdateConfig();
      err_code = update_config.UpdatePldCfgInit( _cfg_n );
      update_data_flash = new CUpdateDataFlash();
      update_data_flash.UCom = UCom;
      update_data_flash.messenger.WriteLineHandler += OnUpdateDataFlashTracer;
      update_data_flash.messenger.mode = update_config.debug_level;
      if( err_code == 0 ) {
        listBox1.Items.Add( "Выполняется запись конфигурации " + _cfg_n + "..." );
        listBox1.Refresh();
        // The configuration number selects both the resource name and the flash region, so image n
        // goes to region n.
        err_code = update_data_flash.Start( update_config.pld_cfg_data, update_config.pld_cfg_data_size, _cfg_n );
      }
      if( err_code != 0 ) {
        err_code = 1;
      }
      if( err_code == 0 ) {
        progressBar1.Maximum = update_data_flash.steps_total;
        while( err_code == 0 && update_data_flash.steps_remains > 0 ) {
          err_code = update_data_flash.Step();
          progressBar1.Value = update_data_flash.steps_total - update_data_flash.steps_remains;
        }
        if( err_code != 0 ) {
          listBox1.Items.Add( "Ошибка передачи данных !" );
          MessageBox.Show( "Ошибка передачи данных !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );
        }
      }
      if( err_code == 0 ) {
        // The finishing mark holds the image size in bytes, so the region's mark records the
        // length of the configuration just written.
        err_code = update_data_flash.Finish( (uint)update_config.pld_cfg_data_size, _cfg_n );
      }
      if( err_code == 0 ) {
        listBox1.Items.Add( "Операция успешно завершена" );
      } else {
        listBox1.Items.Add( "Невозможно выполнить обновление !" );
        MessageBox.Show( "Невозможно выполнить обновление !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error );
      }
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.button1 = new System.Windows.Forms.Button();
      this.listBox1 = new System.Windows.Forms.ListBox();
      this.timer1 = new System.Windows.Forms.Timer( this.components );
      this.button2 = new System.Windows.Forms.Button();
      this.button3 = new System.Windows.Forms.Button();
      this.progressBar1 = new System.Windows.Forms.ProgressBar();
      this.checkBox1 = new System.Windows.Forms.CheckBox();
      this.checkBox2 = new System.Windows.Forms.CheckBox();
      this.checkBox3 = new System.Windows.Forms.CheckBox();
      this.checkBox4 = new System.Windows.Forms.CheckBox();
      this.button4 = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // button1
      // 
      this.button1.Location = new System.Drawing.Point( 372, 139 );
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size( 109, 45 );
      this.button1.TabIndex = 0;
      this.button1.Text = "Начать обновление";
      this.button1.UseVisualStyleBackColor = true;
      this.button1.Click += new System.EventHandler( this.button1_Click );
      // 
      // listBox1
      // 
      this.listBox1.FormattingEnabled = true;
      this.listBox1.HorizontalScrollbar = true;
      this.listBox1.ItemHeight = 16;
      this.listBox1.Location = new System.Drawing.Point( 12, 12 );
      this.listBox1.Name = "listBox1";
      this.listBox1.Size = new System.Drawing.Size( 341, 404 );
      this.listBox1.TabIndex = 2;
      // 
      // button2
      // 
      this.button2.Location = new System.Drawing.Point( 372, 335 );
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size( 109, 23 );
      this.button2.TabIndex = 3;
      this.button2.UseVisualStyleBackColor = true;
      this.button2.Visible = false;
      this.button2.Click += new System.EventHandler( this.button2_Click );
      // 
      // button3
      // 
      this.button3.Location = new System.Drawing.Point( 372, 364 );
      this.button3.Name = "button3";
      this.button3.Size = new System.Drawing.Size( 109, 23 );
      this.button3.TabIndex = 4;
      this.button3.UseVisualStyleBackColor = true;
      this.button3.Visible = false;
      this.button3.Click += new System.EventHandler( this.button3_Click );
      // 
      // progressBar1
      // 
      this.progressBar1.Location = new System.Drawing.Point( 12, 425 );
      this.progressBar1.Name = "progressBar1";
      this.progressBar1.Size = new System.Drawing.Size( 495, 25 );
      this.progressBar1.TabIndex = 10;
      // 
      // checkBox1
      // 
      this.checkBox1.AutoSize = true;
      this.checkBox1.Location = new System.Drawing.Point( 372, 15 );
      this.checkBox1.Name = "checkBox1";
      this.checkBox1.Size = new System.Drawing.Size( 140, 21 );
      this.checkBox1.TabIndex = 11;
      this.checkBox1.Text = "Микропрограмма";
      this.checkBox1.UseVisualStyleBackColor = true;
      // 
      // checkBox2
      // 
      this.checkBox2.AutoSize = true;
      this.checkBox2.Enabled = false;
      this.checkBox2.Location = new System.Drawing.Point( 372, 42 );
      this.checkBox2.Name = "checkBox2";
      this.checkBox2.Size = new System.Drawing.Size( 135, 21 );
      this.checkBox2.TabIndex = 12;
      this.checkBox2.Text = "Конфигурация 1";
      this.checkBox2.UseVisualStyleBackColor = true;
      // 
      // checkBox3
      // 
      this.checkBox3.AutoSize = true;
      this.checkBox3.Location = new System.Drawing.Point( 372, 69 );
      this.checkBox3.Name = "checkBox3";
      this.checkBox3.Size = new System.Drawing.Size( 135, 21 );
      this.checkBox3.TabIndex = 13;
      this.checkBox3.Text = "Конфигурация 2";
      this.checkBox3.UseVisualStyleBackColor = true;
      // 
      // checkBox4
      // 
      this.checkBox4.AutoSize = true;
      this.checkBox4.Location = new System.Drawing.Point( 372, 96 );
      this.checkBox4.Name = "checkBox4";
      this.checkBox4.Size = new System.Drawing.Size( 135, 21 );
      this.checkBox4.TabIndex = 14;
      this.checkBox4.Text = "Конфигурация 3";
      this.checkBox4.UseVisualStyleBackColor = true;
      // 
      // button4
      // 
      this.button4.Location = new System.Drawing.Point( 372, 393 );
      this.button4.Name = "button4";
      this.button4.Size = new System.Drawing.Size( 109, 23 );
      this.button4.TabIndex = 5;
      this.button4.UseVisualStyleBackColor = true;
      this.button4.Visible = false;
      this.button4.Click += new System.EventHandler( this.button4_Click );
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF( 8F, 16F );
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size( 519, 462 );
      this.Controls.Add( this.checkBox4 );
      this.Controls.Add( this.checkBox3 );
      this.Controls.Add( this.checkBox2 );
      this.Controls.Add( this.checkBox1 );
      this.Controls.Add( this.progressBar1 );
      this.Controls.Add( this.button4 );
      this.Controls.Add( this.button3 );
      this.Controls.Add( this.button2 );
      this.Controls.Add( this.listBox1 );
      this.Controls.Add( this.button1 );
      this.Name = "Form1";
      this.Text = "Updater";
      this.Activated += new System.EventHandler( this.Form1_Activated );
      this.ResumeLayout( false );
      this.PerformLayout();

    }

    #endregion

    /// <summary>
    /// The prefix marks the source in the debug output: three equals signs for link traces and two
    /// for the writers.
    /// </summary>
    public void OnUComTracer( string str ) {
      System.Diagnostics.Debug.WriteLine( "===" + str );
    }

    public void OnUpdateMcuFlashTracer( string str ) {
      System.Diagnostics.Debug.WriteLine( "==" + str );
    }

    public void OnUpdateDataFlashTracer( string str ) {
      System.Diagnostics.Debug.WriteLine( "==" + str );
    }








    /// <summary>
    /// Runs the whole update on the UI thread, so the form does not repaint during writes. That is
    /// why the list box is refreshed explicitly before each long write.
    /// </summary>
    private void button1_Click( object sender, EventArgs e ) {
      OnUpdate();
    }
    private void button2_Click( object sender, EventArgs e ) {
    }
    private void button3_Click( object sender, EventArgs e ) {

    }

    private void button4_Click( object sender, EventArgs e ) {

    }

    private void button8_Click( object sender, EventArgs e ) {

    }
    /// <summary>
    /// Repaints the whole form whenever it becomes active.
    /// </summary>
    private void Form1_Activated( object sender, EventArgs e ) {
      this.Refresh();
    }
  }
}
