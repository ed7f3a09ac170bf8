using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SyveZo.Updater {
    internal enum UiTab {
        Notes,
        Links,
        Settings
    }

    internal enum NotesLineKind {
        Text,
        Heading,
        Bullet,
        Rule,
        Callout,
        Blank
    }
}
