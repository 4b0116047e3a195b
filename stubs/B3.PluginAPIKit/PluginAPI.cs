// Stand-in for MadCap Flare's plug-in API (B3.PluginAPIKit), which Flare ships and no registry
// serves: only the members that the Zaldalia plug-in calls, written from those calls.
using System;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace B3.PluginAPIKit
{
    public interface IPlugin
    {
        string GetName();
        string GetVersion();
        string GetAuthor();
        string GetDescription();
        void Initialize(IHost host);
        void Execute();
        void Stop();
        bool IsActivated { get; }
    }

    public interface IHost
    {
        IEditorContext GetEditorContext();
        INavContext GetNavContext();
    }

    public interface IEditorContext
    {
        IDocument GetActiveDocument();
        event EventHandler DocumentSwitched;
    }

    public interface INavContext
    {
        IRibbon GetRibbon();
        IToolStripMenu CreateToolStripMenu(string name);
        Form GetParentForm();
    }

    public interface IRibbon
    {
        IRibbonTab AddNewRibbonTab(string name);
    }

    public interface IRibbonTab
    {
        IRibbonGroup AddNewRibbonGroup(string name);
    }

    public interface IRibbonGroup
    {
        System.Windows.Controls.Button AddRibbonButton(RibbonControlData data);
    }

    public interface IToolStripMenu
    {
        void AddMenuItem(string text, ICommand command);
    }

    public class RibbonControlData
    {
        public string Label { get; set; }
        public ICommand Command { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource SmallImage { get; set; }
        public string ToolTipTitle { get; set; }
        public string ToolTipDescription { get; set; }
    }

    public interface IDocument
    {
        ISelection Selection { get; }
        string GetDocumentText();
        string GetDocumentXml();
        XmlDocument GetXmlDocument();
        string GetSourceUrl();
        int GetCursorPosition();
        void SetCursorPosition(int position);
        void Select(string text);
        void Select(XmlNode node);
        void RemoveDocumentNode(XmlNode node, bool trackChange);
        void StartOperation(string name);
        void EndOperation();
        void UpdateView();
    }

    public interface ISelection
    {
        string GetText();
        void ReplaceText(string text);
        bool TrackChange { get; }
    }
}
