/*
 * Stand-in for UIAutomationClient/UIAutomationTypes, which Mono lacks: only the members Ribbon.cs
 * calls. The desktop here has no Office frames, so the root element has no children and every
 * search finds nothing.
 */
using System.Collections;

namespace System.Windows.Automation {
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4 }

    public sealed class AutomationProperty {
        internal AutomationProperty() { }
    }

    public sealed class ControlType {
        public static readonly ControlType TabItem = new ControlType();
        private ControlType() { }
    }

    public abstract class Condition { }

    public sealed class PropertyCondition : Condition {
        public PropertyCondition(AutomationProperty property, object value) { }
    }

    public sealed class AutomationElementCollection : IEnumerable {
        public int Count { get { return 0; } }
        public IEnumerator GetEnumerator() { return new AutomationElement[0].GetEnumerator(); }
    }

    public sealed class AutomationElement {
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty();
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        public static AutomationElement RootElement { get { return new AutomationElement(); } }
        private AutomationElement() { }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(); } }
        /// <summary>
        /// FindAll ignores its scope and condition and always gives an empty collection, unlike UI
        /// Automation, which searches the tree.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { return new AutomationElementCollection(); }
        public AutomationElement FindFirst(TreeScope scope, Condition condition) { return null; }

        public struct AutomationElementInformation {
            public string ClassName { get { return ""; } }
            public string Name { get { return ""; } }
            public int NativeWindowHandle { get { return 0; } }
            public bool IsOffscreen { get { return true; } }
        }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        /// <summary>
        /// GetParent always gives null here; the real walker gives null only for the root.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) { return null; }
    }
}
