/*
 * Drives Form1 through its controls, found by name, and checks the lines it adds to listBox1.
 * Tests that need a device start a Board stub first and stop it when the using block ends. After a
 * successful update, a fresh CUCom link reads the flash back and compares it with the images that
 * CUpdateConfig loads. A failed run must release the serial line, or the next click cannot
 * connect.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using serial;
using Xunit;

public class FormTests {
  /// <summary>
  /// Clicks "Начать обновление", closing any message box that the run shows, so that a failing
  /// run ends.
  /// </summary>
  static string[] ClickUpdate( Form1 form ) {
    ListBox list = (ListBox)form.Controls["listBox1"];
    // Counting the items first lets the result hold only the lines that this click added.
    int before = list.Items.Count;
    // A Forms timer ticks only while a message loop runs, such as the loop of a modal box shown
    // during the click. Each tick closes every open form except the one under test.
    using( Timer closer = new Timer() ) {
      closer.Interval = 200;
      closer.Tick += delegate {
        // ToArray takes a copy first, because closing a form changes Application.OpenForms while
        // it is being enumerated.
        foreach( Form open in Application.OpenForms.Cast<Form>().Where( other => other != form ).ToArray() ) {
          open.Close();
        }
      };
      closer.Start();
      ( (Button)form.Controls["button1"] ).PerformClick();
    }
    return list.Items.Cast<string>().Skip( before ).ToArray();
  }

  [Fact]
  public void StartListsWelcomeAndLocksBoxes() {
    using( Form1 form = new Form1() ) {
      string[] lines = ( (ListBox)form.Controls["listBox1"] ).Items.Cast<string>().ToArray();
      Assert.Equal( "Добро пожаловать !", lines[0] );
      Assert.Contains( "до версии xxx.yyy.205", lines );
      Assert.Equal( "4. Нажмите кнопку <<Начать обновление>> ", lines.Last() );
      // These boxes must show as checked and enabled while AutoCheck is off, so a click cannot
      // clear them.
      foreach( string name in new[] { "checkBox1", "checkBox3", "checkBox4" } ) {
        CheckBox box = (CheckBox)form.Controls[name];
        Assert.True( box.Checked );
        Assert.False( box.AutoCheck );
        Assert.True( box.Enabled );
      }
      Assert.False( form.Controls["checkBox2"].Enabled );
    }
  }

  [Fact]
  public void UpdateClickWritesFirmwareAndConfigurationsTwice() {
    string[] run = {
      "Выполняется запись микропрограммы...", "Операция успешно завершена",
      "Выполняется запись конфигурации 2...", "Операция успешно завершена",
      "Выполняется запись конфигурации 3...", "Операция успешно завершена"
    };
    // The board reports software version 204 here; the run must raise it to 205, which is checked
    // at the end.
    using( new Board( "-v 204" ) ) {
      using( Form1 form = new Form1() ) {
        form.Show();
        Assert.Equal( run, ClickUpdate( form ) );
        // A second click must produce the same lines on a board that has already been updated.
        Assert.Equal( run, ClickUpdate( form ) );
      }
      CUpdateConfig config = new CUpdateConfig();
      CUCom ucom = Board.Connect();
      Assert.Equal( 0, config.UpdateMcuProgInit() );
      // Only bytes from offset 65536 onward are compared; WriterTests shows an image with nothing
      // past that offset is refused.
      Assert.Equal( config.mcu_prog_data.Skip( 65536 ), Board.ReadMcuFlash( ucom, 65536, config.mcu_prog_data_size - 65536 ) );
      Assert.Equal( 0, config.UpdatePldCfgInit( 2 ) );
      // Configuration 2 is read back from data flash at 274432, and configuration 3 from 537600.
      Assert.Equal( config.pld_cfg_data, Board.ReadDataFlash( ucom, 274432, config.pld_cfg_data_size ) );
      Assert.Equal( 0, config.UpdatePldCfgInit( 3 ) );
      Assert.Equal( config.pld_cfg_data, Board.ReadDataFlash( ucom, 537600, config.pld_cfg_data_size ) );
      Assert.Equal( 205, Board.SoftwareVersion( ucom ) );
    }
  }

  [Fact]
  public void UpdateClickRefusesUnknownBoardAndReleasesIt() {
    using( Form1 form = new Form1() ) {
      form.Show();
      Assert.Equal( new[] { "Прибор не найден !" }, ClickUpdate( form ) );
      // Board revision 1 is not in the list that CompatibilityAcceptsOnlyListedRevisions accepts.
      using( new Board( "-b 1" ) ) {
        // The second click finds the board again only if the first one closed the link.
        Assert.Equal( new[] { "Данная версия платы не поддерживается !" }, ClickUpdate( form ) );
        Assert.Equal( new[] { "Данная версия платы не поддерживается !" }, ClickUpdate( form ) );
      }
    }
  }
}
