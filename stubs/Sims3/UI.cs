// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// Windows are a plain tree; notifications and dialogs print one line to Console.Out; a dialog that asks
// takes its answer from HostAnswers.Pending (no answer means cancel).
using System;
using System.Collections.Generic;
using System.Text;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI.ObjectPicker;

namespace Sims3.UI
{
    /// <summary>Answers for dialogs that ask, filled by the host program and taken in order.</summary>
    public static partial class HostAnswers
    {
        public static Queue<string> Pending = new Queue<string>();

        /// <summary>The next answer, or null when there is none.</summary>
        public static string Take()
        {
            return Pending != null && Pending.Count > 0 ? Pending.Dequeue() : null;
        }

        /// <summary>True for answers that mean yes: accept, ok, yes, y, true (any case).</summary>
        public static bool IsYes(string answer)
        {
            if (answer == null) return false;
            switch (answer.Trim().ToLowerInvariant())
            {
                case "accept": case "ok": case "yes": case "y": case "true": return true;
                default: return false;
            }
        }

        /// <summary>The text on one line: line breaks become single spaces.</summary>
        public static string OneLine(string text)
        {
            if (text == null) return "";
            string[] lines = text.Replace("\r", "").Split('\n');
            List<string> kept = new List<string>();
            foreach (string line in lines)
                if (line.Trim().Length > 0) kept.Add(line.Trim());
            return string.Join(" ", kept.ToArray());
        }
    }

    public delegate void UIEventHandler<T>(WindowBase sender, T eventArgs) where T : EventArgs;

    public partial class WindowBase
    {
        private readonly List<WindowBase> mChildren = new List<WindowBase>();

        public WindowBase() { }
        public WindowBase(uint id) { ID = id; }

        public uint ID { get; set; }
        public string Caption { get; set; }
        public WindowBase Parent { get; private set; }

        public void AddChild(WindowBase child)
        {
            if (child == null || child.Parent == this) return;
            if (child.Parent != null) child.Parent.RemoveChild(child);
            mChildren.Add(child);
            child.Parent = this;
        }

        public void RemoveChild(WindowBase child)
        {
            if (child != null && mChildren.Remove(child)) child.Parent = null;
        }

        public WindowBase GetChildByIndex(uint index)
        {
            return index < mChildren.Count ? mChildren[(int)index] : null;
        }

        /// <summary>The child with this id; with recursive set, grandchildren are searched too (depth first).</summary>
        public WindowBase GetChildByID(uint id, bool recursive)
        {
            foreach (WindowBase child in mChildren)
            {
                if (child.ID == id) return child;
                if (recursive)
                {
                    WindowBase found = child.GetChildByID(id, true);
                    if (found != null) return found;
                }
            }
            return null;
        }
    }

    public partial class Button : WindowBase
    {
        public Button() { }
        public Button(uint id) : base(id) { }

        public event UIEventHandler<UIButtonClickEventArgs> Click;

        /// <summary>Presses the button: every Click handler runs.</summary>
        public void PerformClick()
        {
            UIEventHandler<UIButtonClickEventArgs> handlers = Click;
            if (handlers != null) handlers(this, new UIButtonClickEventArgs());
        }
    }

    public partial class SceneMgrWindow : WindowBase
    {
        public event ScenePickHandler GameMouseMove;
    }

    public partial struct GameObjectHit
    {
        public ulong mId;
    }

    public partial struct ScenePickArgs
    {
        public ulong mObjectId;

        public ScenePickArgs(ulong objectId) { mObjectId = objectId; }

        public GameObjectHit AsGameObjectHit()
        {
            GameObjectHit hit = new GameObjectHit();
            hit.mId = mObjectId;
            return hit;
        }
    }
}
namespace Sims3.UI
{
    public partial class UIButtonClickEventArgs : EventArgs { }
}
namespace Sims3.UI.ObjectPicker
{
    public abstract partial class ColumnInfo
    {
        public abstract string Text { get; }
    }

    public partial class TextColumn : ColumnInfo
    {
        private readonly string mText;
        public TextColumn(string text) { mText = text; }
        public override string Text { get { return mText; } }
    }

    public partial class RowInfo
    {
        public object Item;
        public List<ColumnInfo> ColumnInfo;
        public RowInfo(object item, List<ColumnInfo> columnInfo) { Item = item; ColumnInfo = columnInfo; }
    }

    public partial class TabInfo
    {
        public string IconName;
        public string Text;
        public List<RowInfo> RowInfo;
        public TabInfo(string iconName, string text, List<RowInfo> rowInfo) { IconName = iconName; Text = text; RowInfo = rowInfo; }
    }

    public partial class HeaderInfo
    {
        public string Text;
        public string Tooltip;
        public int Width;
        public HeaderInfo(string text, string tooltip, int width) { Text = text; Tooltip = tooltip; Width = width; }
    }
}
namespace Sims3.UI
{
    /// <summary>Runs its function once, when the simulator runs the task.</summary>
    public partial class OneShotFunctionTask : Sims3.SimIFace.ITask
    {
        private Function mFunction;

        public OneShotFunctionTask(Function function) { mFunction = function; }

        public bool Done { get { return mFunction == null; } }

        public void Simulate()
        {
            Function function = mFunction;
            mFunction = null;
            if (function != null) function();
        }
    }

    /// <summary>The window tree: a main window holding the scene window, and a top window for tooltips and the like.</summary>
    public static partial class UIManager
    {
        private static WindowBase sMainWindow;
        private static SceneMgrWindow sSceneWindow;
        private static WindowBase sTopWindow;

        public static WindowBase GetMainWindow()
        {
            if (sMainWindow == null) sMainWindow = new WindowBase();
            return sMainWindow;
        }

        public static SceneMgrWindow GetSceneWindow()
        {
            if (sSceneWindow == null)
            {
                sSceneWindow = new SceneMgrWindow();
                GetMainWindow().AddChild(sSceneWindow);
            }
            return sSceneWindow;
        }

        public static WindowBase GetUITopWindow()
        {
            if (sTopWindow == null) sTopWindow = new WindowBase();
            return sTopWindow;
        }
    }

    /// <summary>The tooltip shown under the pointer: one window in the top window whose caption is the text.</summary>
    public partial class TooltipManager
    {
        private static TooltipManager sManager;
        private WindowBase mWindow;

        public static TooltipManager Instance
        {
            get
            {
                if (sManager == null) sManager = new TooltipManager();
                return sManager;
            }
        }

        /// <summary>The tooltip window while a tooltip shows, else null.</summary>
        public WindowBase TooltipWindow { get { return mWindow; } }
    }

    public partial class StyledNotification
    {
        public enum NotificationStyle { kGameMessagePositive, kGameMessageNegative, kSimTalking, kSystemMessage, kDebugAlert, kCelebrityUpdate }

        public partial class Format
        {
            public string Text;
            public Format(string text, NotificationStyle style) { Text = text; }
        }

        public static void Show(Format format)
        {
            if (format == null) return;
            Console.Out.WriteLine("NOTICE: " + HostAnswers.OneLine(format.Text));
        }
    }

    public delegate bool ScenePickHandler(WindowBase sender, ref ScenePickArgs args);

    public partial class ModalDialog
    {
        public enum PauseMode { PauseSimulator, PauseTask, PauseGame }
    }

    public partial class SimpleMessageDialog : ModalDialog
    {
        public static void Show(string title, string message, PauseMode pauseMode)
        {
            Console.Out.WriteLine("DIALOG: " + HostAnswers.OneLine(title) + " | " + HostAnswers.OneLine(message));
        }
    }

    public partial class AcceptCancelDialog : ModalDialog
    {
        /// <summary>Asks the question; true only when the host's next answer is a yes.</summary>
        public static bool Show(string question)
        {
            bool accepted = HostAnswers.IsYes(HostAnswers.Take());
            Console.Out.WriteLine("ASK: " + HostAnswers.OneLine(question) + " -> " + (accepted ? "accept" : "cancel"));
            return accepted;
        }
    }
}
namespace Sims3.UI.CAS
{
    /// <summary>
    /// The object design editor. SetTargetObject opens it on an object. Each look at DesignModeToolActiveOrStarting
    /// is one UI frame: the first finishes opening, the next closes it with the host's answer, taken from
    /// HostAnswers.Pending: none or "cancel" presses cancel; "accept"/"ok"/"yes" presses accept and keeps the
    /// object's design; any other text presses accept and becomes the object's new design preset.
    /// </summary>
    public partial class CASCompositorController : WindowBase
    {
        public const uint kAcceptButtonId = 73738u;
        public const uint kCancelButtonId = 73749u;

        private enum EditorState { Closed, Starting, Active }

        private static CASCompositorController sInstance;

        private EditorState mState = EditorState.Closed;
        private ObjectGuid mTarget = ObjectGuid.InvalidObjectGuid;
        private bool mSceneHandlersAdded;

        public static CASCompositorController Instance { get { return sInstance; } }

        public static void Load()
        {
            if (sInstance != null) return;
            sInstance = new CASCompositorController();
            sInstance.AddChild(new Button(kAcceptButtonId));
            sInstance.AddChild(new Button(kCancelButtonId));
        }

        public ObjectGuid TargetObject { get { return mTarget; } }

        public bool DesignModeToolActive { get { return mState == EditorState.Active; } }

        public bool DesignModeToolActiveOrStarting
        {
            get
            {
                if (mState == EditorState.Starting) mState = EditorState.Active;
                else if (mState == EditorState.Active) Close(HostAnswers.Take());
                return mState != EditorState.Closed;
            }
        }

        public void SetTargetObject(ObjectGuid objectId)
        {
            if (!CompositorUtil.CanObjectBeDesigned(objectId)) return;
            mTarget = objectId;
            ObjectDesigner.SetObject(objectId);
            mState = EditorState.Starting;
            if (!mSceneHandlersAdded)
            {
                Sims3.UI.UIManager.GetSceneWindow().GameMouseMove += OnSceneMouseMove;
                mSceneHandlersAdded = true;
            }
        }

        public void RemoveHandlersFromSceneWindow()
        {
            if (!mSceneHandlersAdded) return;
            Sims3.UI.UIManager.GetSceneWindow().GameMouseMove -= OnSceneMouseMove;
            mSceneHandlersAdded = false;
        }

        private bool OnSceneMouseMove(WindowBase sender, ref ScenePickArgs args)
        {
            return false;
        }

        private void Close(string answer)
        {
            bool accepted = answer != null && answer.Trim().ToLowerInvariant() != "cancel";
            if (accepted && !HostAnswers.IsYes(answer)) ObjectDesigner.SetPresetInfo(mTarget, answer);
            Console.Out.WriteLine("DESIGN: " + mTarget + " -> " + (accepted ? "accept" : "cancel"));
            Button button = GetChildByID(accepted ? kAcceptButtonId : kCancelButtonId, false) as Button;
            if (button != null) button.PerformClick();
            ObjectDesigner.EndDesigning(accepted);
            RemoveHandlersFromSceneWindow();
            mTarget = ObjectGuid.InvalidObjectGuid;
            mState = EditorState.Closed;
        }
    }

}
namespace Sims3.UI
{
    public delegate void Function();

    public static partial class ObjectPickerDialog
    {
        /// <summary>
        /// Shows the rows; the host's next answer picks rows by item, by the text of a column or by row number, several
        /// separated by '|' (up to numSelectableRows). No answer, "cancel" or no match gives null.
        /// </summary>
        public static List<RowInfo> Show(bool modal, ModalDialog.PauseMode pauseMode, string title, string okText, string cancelText,
            List<TabInfo> tabs, List<HeaderInfo> headers, int numSelectableRows)
        {
            StringBuilder line = new StringBuilder("PICKER: " + HostAnswers.OneLine(title) + " |");
            List<RowInfo> rows = new List<RowInfo>();
            if (tabs != null)
            {
                foreach (TabInfo tab in tabs)
                {
                    if (tab == null || tab.RowInfo == null) continue;
                    foreach (RowInfo row in tab.RowInfo)
                    {
                        if (row == null) continue;
                        rows.Add(row);
                        line.Append(' ').Append(row.Item).Append('=').Append(RowText(row)).Append(';');
                    }
                }
            }
            string answer = HostAnswers.Take();
            List<RowInfo> chosen = new List<RowInfo>();
            if (answer != null && answer.Trim().ToLowerInvariant() != "cancel")
            {
                foreach (string wanted in answer.Split('|'))
                {
                    if (numSelectableRows > 0 && chosen.Count >= numSelectableRows) break;
                    RowInfo match = FindRow(rows, wanted.Trim());
                    if (match != null && !chosen.Contains(match)) chosen.Add(match);
                }
            }
            line.Append(" -> ").Append(chosen.Count == 0 ? "cancel" : string.Join("|", chosen.ConvertAll(RowText).ToArray()));
            Console.Out.WriteLine(line.ToString());
            return chosen.Count == 0 ? null : chosen;
        }

        private static RowInfo FindRow(List<RowInfo> rows, string wanted)
        {
            foreach (RowInfo row in rows)
                if (row.Item != null && row.Item.ToString() == wanted) return row;
            foreach (RowInfo row in rows)
            {
                if (row.ColumnInfo == null) continue;
                foreach (ColumnInfo column in row.ColumnInfo)
                    if (column != null && string.Equals(column.Text, wanted, StringComparison.OrdinalIgnoreCase)) return row;
            }
            // Else a number N is the picker's row N, counted from 1.
            int number;
            if (int.TryParse(wanted, out number) && number >= 1 && number <= rows.Count) return rows[number - 1];
            return null;
        }

        private static string RowText(RowInfo row)
        {
            if (row.ColumnInfo == null) return "";
            List<string> texts = new List<string>();
            foreach (ColumnInfo column in row.ColumnInfo)
                if (column != null) texts.Add(HostAnswers.OneLine(column.Text));
            return string.Join(" ", texts.ToArray());
        }
    }
}
namespace Sims3.Gameplay.Core
{
    /// <summary>The selection marker: the sim the player controls. Nothing here or in the host sets it, so the mod reads null.</summary>
    public partial class PlumbBob
    {
        public static Sims3.Gameplay.Actors.Sim SelectedActor { get; set; }
    }
}
