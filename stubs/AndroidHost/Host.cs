// Stand-in for Android: it does Android's part for MainActivity and no more. It creates the activity as the
// launcher does (OnCreate with no bundle, or with an ACTION_SEND intent carrying a file), lays its window out on
// the screen, and turns commands into what a user and the system would do: touches, keys, menu and dialog picks,
// the file chooser's answer, saving the state and re-creating the activity, and drawing the screen into a PNG.
using System;
using System.Globalization;
using System.IO;
using Android.App;
using Android.OS;
using Android.Views;
using AndroidStandIn.Host;
using TalviMexStudio_Android;

namespace AndroidHost
{
    /// <summary>
    /// One running MainActivity and the command runner that drives it. What the system shows (toasts, the popup
    /// menu's items, a dialog's items, an activity request) is written to <see cref="Out"/>.
    /// </summary>
    public sealed class Host : IDisposable
    {
        static readonly Instrumentation instrumentation = new Instrumentation();

        public TextWriter Out { get; }
        public MainActivity Activity { get; private set; }

        /// <summary>The activity's content view (the worksheet).</summary>
        public View Content => ((ViewGroup)Activity.Window.DecorView).GetChildAt(0);

        Host(TextWriter output)
        {
            Out = output;
            UiLog.EchoToasts = false;
            UiLog.Message += Show;
        }

        void Show(string line)
        {
            if (line.StartsWith("toast: ") || line.StartsWith("popup: ") || line.StartsWith("dialog: ") || line.StartsWith("activity requested: "))
                Out.WriteLine(line);
        }

        /// <summary>Starts MainActivity as the launcher does; with <paramref name="sentFile"/>, as "open with" from another app.</summary>
        public static Host Start(TextWriter output, string sentFile = null)
        {
            MainLoop.Install();
            UiLog.Reset();
            var host = new Host(output);
            host.Create(null, sentFile == null ? null : Intents.SendFile(sentFile));
            return host;
        }

        void Create(Bundle bundle, Android.Content.Intent intent)
        {
            Activity = new MainActivity();
            if (intent != null)
                Activity.Intent = intent;
            instrumentation.CallActivityOnCreate(Activity, bundle);
            Screen.Layout(Activity);
            MainLoop.Instance.RunPending();
            Screen.Draw(Activity).Dispose();
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command line; see <see cref="Usage"/>.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Func<MotionEvent, bool> touch = Activity.DispatchTouchEvent;
            switch (name.ToLowerInvariant()) {
            case "tap": Touch.Tap(touch, F(a[0]), F(a[1])); break;
            case "longpress": Touch.LongPress(touch, F(a[0]), F(a[1])); break;
            case "doubletap": Touch.DoubleTap(touch, F(a[0]), F(a[1])); break;
            case "drag": Touch.Drag(touch, F(a[0]), F(a[1]), F(a[2]), F(a[3])); break;
            case "pinch": Touch.Pinch(touch, F(a[0]), F(a[1]), F(a[2])); break;
            case "menu":
                // The button is drawn at the bottom right, 4 dp (1 dp = density / 10) from the edges, 3 dp wide.
                Screen.Draw(Activity).Dispose();
                float dp = Screen.DensityDpi / 10;
                Touch.Tap(touch, Screen.Width - 2.5f * dp, Screen.Height - 2.5f * dp);
                break;
            case "pick":
                if (UiLog.ShowingPopup == null || !UiLog.ShowingPopup.PickItem(rest))
                    throw new InvalidOperationException("No popup item '" + rest + "'.");
                break;
            case "dialog":
                if (UiLog.ShowingDialog == null)
                    throw new InvalidOperationException("No dialog is showing.");
                if (rest == "cancel")
                    UiLog.ShowingDialog.ClickNegativeButton();
                else
                    UiLog.ShowingDialog.ClickItem(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "file":
                if (UiLog.PendingRequests.Count == 0)
                    throw new InvalidOperationException("No file chooser is waiting.");
                var request = UiLog.PendingRequests[UiLog.PendingRequests.Count - 1];
                if (rest == "cancel")
                    request.Cancel();
                else
                    request.AnswerWithFile(rest);
                break;
            case "type": Keys.Type(Activity.DispatchKeyEvent, rest); break;
            case "key": Keys.Send(Activity.DispatchKeyEvent, Enum.Parse<Keycode>(rest, true)); break;
            case "recreate":
                var bundle = new Bundle();
                instrumentation.CallActivityOnSaveInstanceState(Activity, bundle);
                Create(bundle, null);
                break;
            case "draw": Screen.SaveFrame(Activity, rest).Dispose(); break;
            default: throw new ArgumentException("Unknown command '" + name + "'.\n" + Usage);
            }
            MainLoop.Instance.RunPending();
        }

        public const string Usage =
            "usage: AndroidHost [--send FILE] [COMMAND ...]   (no command: one command per line from standard input)\n" +
            "commands: tap X Y | longpress X Y | doubletap X Y | drag X1 Y1 X2 Y2 | pinch CX CY FACTOR\n" +
            "          menu | pick TITLE | dialog INDEX|cancel | file PATH|cancel | type TEXT | key KEYCODE\n" +
            "          recreate | draw FILE.png";

        public void Dispose()
        {
            UiLog.Message -= Show;
        }

        public static int Main(string[] args)
        {
            int i = 0;
            string sent = null;
            if (args.Length > 1 && args[0] == "--send") {
                sent = args[1];
                i = 2;
            } else if (args.Length > 0 && (args[0] == "--help" || args[0] == "-h")) {
                Console.WriteLine(Usage);
                return 0;
            }
            using var host = Start(Console.Out, sent);
            try {
                if (i < args.Length)
                    for (; i < args.Length; i++)
                        host.Run(args[i]);
                else
                    for (string line; (line = Console.In.ReadLine()) != null;)
                        host.Run(line);
            } catch (Exception e) {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
