// Stand-in for the "MS SMS BAN" OCX's type library MS_SMS: only the event interface that AxMS_SMS_BANEventMulticaster implements.
namespace MS_SMS
{
    /// <summary>
    /// Events of the MS SMS BAN container. The OCX calls these on the sink it is given; without
    /// COM (Mono) the host calls them itself.
    /// </summary>
    public interface IMS_SMS_BANEvents
    {
        void OnActivate();
        void OnAfterMonitorDpiChanged(int oldDPI, int newDPI);
        void OnBeforeMonitorDpiChanged(int oldDPI, int newDPI);
        void OnClick();
        void OnCreate();
        void OnDblClick();
        void OnDestroy();
        void OnDeactivate();
        void OnKeyPress(ref short key);
        void OnMouseEnter();
        void OnMouseLeave();
        void OnPaint();
    }
}
