/*
 * Main picks a mode from its arguments. The headless check modes (--verify-patch, --self-test,
 * --test-cancel, --check-install) call ReleaseFiles and write a JSON report to a path given on the
 * command line, with game_launched set to false. --preview renders the launcher window to an image
 * and writes a layout file beside it. No arguments runs the launcher normally. A wrong argument
 * count returns 2, success returns 0, and any exception returns 1 after it is reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace ProSpi3Launcher {
 internal static class Program {
  [STAThread]
  static int Main(string[] args) {
   try {
    if (args.Length > 0 && args[0] == "--verify-patch") {
     // Arguments are input archive, output archive and report path. The anonymous object's members
     // are evaluated in order, so elapsed_seconds covers only the patch and not the hash that
     // follows it.
     if (args.Length != 4) return 2; var stopwatch=Stopwatch.StartNew();
     // The progress callback ignores its values and the cancel check never asks to stop.
     ReleaseFiles.ApplyArchivePatch(args[1],args[2],Path.Combine(ReleaseFiles.Root,"assets","english-assets.p3patch"),delegate(int p,string m){},delegate(){return false;});
     File.WriteAllText(args[3],ReleaseFiles.Json.Serialize(new {verified=true,elapsed_seconds=stopwatch.Elapsed.TotalSeconds,output_sha256=ReleaseFiles.HashFile(args[2],delegate(){return false;}),game_launched=false}));
     return 0;
    }
    if (args.Length > 0 && args[0] == "--self-test") {
     if (args.Length != 2) return 2;
     Settings settings=new Settings();
      // A fresh Settings must hold English, render scale 1 and 720p before anything is changed.
      if (settings.Language != "English" || settings.RenderScale != 1 || settings.Resolution != "720p") throw new Exception("Default settings differ.");
     settings.GameFolder=Path.Combine(ReleaseFiles.Root,"original game");
     // The English plan is built on a separate folder under Local, and the Japanese plan on the
     // original game folder, so the two can be compared for isolation.
     LaunchPlan english=ReleaseFiles.MakePlan(settings,Path.Combine(ReleaseFiles.Local,"english test"));
     settings.Language="Japanese"; LaunchPlan japanese=ReleaseFiles.MakePlan(settings,settings.GameFolder);
      // The two plans must differ in user data folder and game folder and set PROSPI3_ENGLISH to 1
      // and 0. Neither may pass d3d12_adapter=1 or enable text relocation.
      if (english.Environment["PROSPI3_ENGLISH"]!="1" || japanese.Environment["PROSPI3_ENGLISH"]!="0" || english.UserDataFolder==japanese.UserDataFolder || english.GameFolder==japanese.GameFolder || english.Arguments.Contains("d3d12_adapter=1") || japanese.Arguments.Contains("d3d12_adapter=1") || english.Environment["PROSPI3_RELOCATE_TEXT"]!="0" || japanese.Environment["PROSPI3_RELOCATE_TEXT"]!="0") throw new Exception("Language isolation or launch flags differ.");
      // A trailing backslash is doubled before the closing quote, e.g. C:\game\ becomes
      // "C:\game\\", so the quote is not read as escaped.
      if (ReleaseFiles.Quote("a b")!="\"a b\"" || ReleaseFiles.Quote("C:\\game\\")!="\"C:\\game\\\\\"") throw new Exception("Argument quoting differs.");
      bool rejected=false; try { settings.Language="invalid"; ReleaseFiles.MakePlan(settings,settings.GameFolder);} catch(ArgumentException) { rejected=true;} if (!rejected) throw new Exception("Invalid language was accepted.");
      // A probe that reports every file missing must raise MissingRuntimeException. The same
      // folder must then pass when the real File.Exists is used.
      bool runtimeRejected=false; try { ReleaseFiles.CheckRuntime(english.WorkingDirectory,delegate(string name){return false;});} catch(MissingRuntimeException) { runtimeRejected=true;} if (!runtimeRejected) throw new Exception("Missing runtime was not detected."); ReleaseFiles.CheckRuntime(english.WorkingDirectory,File.Exists);
      // The drive root of the install must be refused with an IOException.
      bool wholeDrive=false; try { ReleaseFiles.ValidateGame(Path.GetPathRoot(ReleaseFiles.Root),delegate(){return false;});} catch(IOException) { wholeDrive=true;} if (!wholeDrive) throw new Exception("A whole drive was accepted as a game folder.");
      File.WriteAllText(args[1],ReleaseFiles.Json.Serialize(new {defaults_verified=true,both_languages_verified=true,separate_profiles_verified=true,arguments_verified=true,invalid_settings_rejected=true,runtime_check_verified=true,drive_root_rejected=true,game_launched=false}));
      return 0;
    }
    if (args.Length > 0 && args[0] == "--test-cancel") {
     // The output must not exist beforehand, so any file found afterwards was left by this run.
     if ((args.Length!=4 && args.Length!=5) || File.Exists(args[2])) return 2;
     bool requested=false, cancelled=false;
     // Progress of 10 or more sets requested, so the cancel check returns true partway through the
     // patch. An optional fifth argument replaces the bundled patch file.
     try { ReleaseFiles.ApplyArchivePatch(args[1],args[2],args.Length==5 ? args[4] : Path.Combine(ReleaseFiles.Root,"assets","english-assets.p3patch"),delegate(int value,string text) { if (value>=10) requested=true;},delegate(){return requested;});} catch(OperationCanceledException) { cancelled=true;}
     // Besides the output itself, no "<output>.building-*" temporary file may remain in the
     // output's folder.
     if (!cancelled || File.Exists(args[2]) || Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(args[2])),Path.GetFileName(args[2])+".building-*").Length!=0) throw new Exception("Cancellation did not clean up its temporary output.");
     File.WriteAllText(args[3],ReleaseFiles.Json.Serialize(new {cancellation_verified=true,temporary_output_removed=true,game_launched=false}));
     return 0;
    }
    if (args.Length > 0 && args[0] == "--check-install") {
     if (args.Length != 3) return 2;
     string game=ReleaseFiles.ValidateGame(args[1],delegate(){return false;});
     // The game folder is validated first, and PrepareEnglish returns the folder whose
     // baseball.fbd is then hashed.
     string englishFolder=ReleaseFiles.PrepareEnglish(game,delegate(int p,string m){},delegate(){return false;});
     File.WriteAllText(args[2],ReleaseFiles.Json.Serialize(new {installation_verified=true,english_archive_sha256=ReleaseFiles.HashFile(Path.Combine(englishFolder,"cdvdroot","baseball.fbd"),delegate(){return false;}),game_launched=false}));
     return 0;
    }
    // Visual styles are set before any form is created.
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    if (args.Length == 2 && args[0] == "--preview") {
     using(var form=new LauncherForm())
     using(var image=new Bitmap(form.Width,form.Height)) {
      PreparePreview(form);
      // DoEvents handles pending messages before capture, and each combo box's current text is
      // then painted onto the bitmap.
      Application.DoEvents(); form.DrawToBitmap(image,new Rectangle(Point.Empty,form.Size)); PaintPreviewChoices(form,image,form); image.Save(args[1]);
      var layout=new List<object>(); DescribeControls(form,layout); File.WriteAllText(args[1]+".layout.json",ReleaseFiles.Json.Serialize(layout));
     }
     return 0;
    }
    if (args.Length != 0) return 2;
    Application.Run(new LauncherForm());
    return 0;
   } catch(Exception exception) {
    // Argument modes have no one to show a dialog to, so the full exception is written under
    // Local.
    if (args.Length>0) { Directory.CreateDirectory(ReleaseFiles.Local); File.WriteAllText(Path.Combine(ReleaseFiles.Local,"launcher-check-error.txt"),exception.ToString()); }
    else MessageBox.Show(exception.Message,"ProSpi3 Launcher",MessageBoxButtons.OK,MessageBoxIcon.Error);
    return 1;
   }
  }
  static void PreparePreview(Control control) {
   // Reading Handle creates the window, and layout runs before and after the children so their
   // sizes are in place.
   var handle=control.Handle; control.PerformLayout(); foreach(Control child in control.Controls) PreparePreview(child); control.PerformLayout();
  }
  static void DescribeControls(Control control,List<object> result) {
   result.Add(new {type=control.GetType().Name,text=control.Text,bounds=control.Bounds.ToString(),client=control.ClientSize.ToString()});
   foreach(Control child in control.Controls) DescribeControls(child,result);
  }
  static void PaintPreviewChoices(Control control,Bitmap image,Form form) {
   // The combo's origin is mapped to form client coordinates and shifted by the border offset into
   // whole-window bitmap coordinates. The label leaves 24 px for the drop-down button and insets
   // its text a further 4 px.
   if(control is ComboBox combo){var rectangle=form.PointToClient(combo.PointToScreen(Point.Empty));rectangle.Offset(form.PointToScreen(Point.Empty).X-form.Left,form.PointToScreen(Point.Empty).Y-form.Top);using(var graphics=Graphics.FromImage(image))using(var back=new SolidBrush(combo.BackColor))using(var fore=new SolidBrush(combo.ForeColor))using(var format=new StringFormat{LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap}){var label=new Rectangle(rectangle.X+2,rectangle.Y+2,Math.Max(0,combo.Width-24),combo.Height-4);graphics.FillRectangle(back,label);label.X+=4;label.Width-=4;graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;graphics.DrawString(combo.Text,combo.Font,fore,label,format);}}
   foreach(Control child in control.Controls) PaintPreviewChoices(child,image,form);
  }
 }
}
