// Stand-in for Visual Studio Tools for Office (Microsoft.Office.Tools): the add-in base class and
// the custom task panes, holding what the add-in and the stand-in host set.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private bool _Visible;

        public UserControl Control { get; set; }
        public string Title { get; set; }
        public object Window { get; set; }
        public MsoCTPDockPosition DockPosition { get; set; }
        public int Width { get; set; }
        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get { return _Visible; }
            set
            {
                if (_Visible != value)
                {
                    _Visible = value;
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// A pane added without a window belongs to the main window.
    /// </summary>
    public class CustomTaskPaneCollection : List<CustomTaskPane>
    {
        public CustomTaskPane Add(UserControl Control, string Title)
        {
            return Add(Control, Title, null);
        }

        public CustomTaskPane Add(UserControl Control, string Title, object Window)
        {
            CustomTaskPane pane = new CustomTaskPane { Control = Control, Title = Title, Window = Window };
            Add(pane);
            return pane;
        }
    }

    /// <summary>
    /// Office loads the add-in (Load), asks it for its ribbon (RequestRibbon) and raises Startup,
    /// and Shutdown when it closes.
    /// </summary>
    public abstract class AddInBase
    {
        private object _HostItem;

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        protected T GetHostItem<T>(Type Type, string Name)
        {
            return (T)_HostItem;
        }

        protected void OnStartup()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        public void Load(object HostItem)
        {
            _HostItem = HostItem;
            Initialize();
            FinishInitialization();
        }

        public IRibbonExtensibility RequestRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }

        public void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public abstract class OutlookAddInBase : AddInBase
    {
    }
}
