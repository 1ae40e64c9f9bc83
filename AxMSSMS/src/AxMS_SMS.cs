namespace AxMS_SMS
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.ComponentModel.Design;
    
    
    /// <summary>
    ///Event 'OnAfterMonitorDpiChanged' raised when DPI setting of MS SMS BAN container has changed. 의 이벤트 핸들러 델리게이트 클래스입니다.
    /// </summary>
    public delegate void IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEventHandler(object sender, IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent e);
    
    /// <summary>
    ///Event 'OnAfterMonitorDpiChanged' raised when DPI setting of MS SMS BAN container has changed. 의 이벤트 핸들러 인수 클래스입니다.
    /// </summary>
    public class IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent
    {
        
        /// <summary>
        /// The DPI before the change, as reported by the control.
        /// </summary>
        public System.Int32 oldDPI;

        /// <summary>
        /// The DPI after the change. Divide by oldDPI to get the scale factor.
        /// </summary>
        public System.Int32 newDPI;
        
        public IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent(System.Int32 oldDPI, 
                System.Int32 newDPI)
        {
            this.oldDPI = oldDPI;
            this.newDPI = newDPI;
        }
    }
    
    /// <summary>
    ///Event 'OnBeforeMonitorDpiChanged' raised when system sent WM_DPICHANGED to MS SMS BAN container after DPI setting has changed but windows of container have not been resized yet. 의 이벤트 핸들러 델리게이트 클래스입니다.
    /// </summary>
    public delegate void IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEventHandler(object sender, IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent e);
    
    /// <summary>
    ///Event 'OnBeforeMonitorDpiChanged' raised when system sent WM_DPICHANGED to MS SMS BAN container after DPI setting has changed but windows of container have not been resized yet. 의 이벤트 핸들러 인수 클래스입니다.
    /// </summary>
    public class IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent
    {
        
        /// <summary>
        /// The DPI in effect before the pending resize.
        /// </summary>
        public System.Int32 oldDPI;

        /// <summary>
        /// The DPI that the container windows are about to be resized to.
        /// </summary>
        public System.Int32 newDPI;
        
        public IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent(System.Int32 oldDPI, 
                System.Int32 newDPI)
        {
            this.oldDPI = oldDPI;
            this.newDPI = newDPI;
        }
    }
    
    /// <summary>
    ///Event 'OnKeyPress' raised when key is pressed. 의 이벤트 핸들러 델리게이트 클래스입니다.
    /// </summary>
    public delegate void IMS_SMS_BANEvents_OnKeyPressEventHandler(object sender, IMS_SMS_BANEvents_OnKeyPressEvent e);
    
    /// <summary>
    ///Event 'OnKeyPress' raised when key is pressed. 의 이벤트 핸들러 인수 클래스입니다.
    /// </summary>
    public class IMS_SMS_BANEvents_OnKeyPressEvent
    {
        
        /// <summary>
        /// Public and writable on purpose: OnKeyPress copies this field back to the control after
        /// handlers run.
        /// </summary>
        public System.Int16 key;
        
        public IMS_SMS_BANEvents_OnKeyPressEvent(System.Int16 key)
        {
            this.key = key;
        }
    }
    
    /// <summary>
    ///MS SMS BAN container event multicaster class. ActiveX events are bridged through this
    ///multicaster object to managed object's event handlers.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class AxMS_SMS_BANEventMulticaster : MS_SMS.IMS_SMS_BANEvents
    {
        
        /// <summary>
        /// Every callback forwards to this control, so it must be set before any event arrives. A
        /// null parent makes each callback throw NullReferenceException.
        /// </summary>
        private AxMS_SMS_BAN parent;
        
        /// <summary>
        ///The constructor. A reference to the container class is needed to raise events.
        /// </summary>
        public AxMS_SMS_BANEventMulticaster(AxMS_SMS_BAN parent)
        {
            // No null check is made here; the first event raised will fail instead if parent is
            // null.
            this.parent = parent;
        }
        
        /// <summary>
        ///Occurs when container gets focus. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnActivate()
        {
            // A new, empty EventArgs is created on every call. Argument-less control events carry
            // no data to pass on.
            System.EventArgs e = new System.EventArgs();
            // parent is passed as the sender, so handlers receive the control itself and never
            // this multicaster.
            this.parent.RaiseOnOnActivate(parent, e);
        }
        
        /// <summary>
        ///Event 'OnAfterMonitorDpiChanged' raised when DPI setting of MS SMS BAN container has changed. 의 시스템 이벤트를 매핑합니다. 
        ///발생 시 매핑된 OnAfterMonitorDpiChangedEventHandler 델리게이트가 호출됩니다.
        /// </summary>
        public virtual void OnAfterMonitorDpiChanged(int oldDPI, int newDPI)
        {
            // Both values are passed through as received and are not checked. An oldDPI equal to
            // newDPI still raises the event.
            IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent e = new IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent(oldDPI, newDPI);
            this.parent.RaiseOnOnAfterMonitorDpiChanged(parent, e);
        }
        
        /// <summary>
        ///Event 'OnBeforeMonitorDpiChanged' raised when system sent WM_DPICHANGED to MS SMS BAN container after DPI setting has changed but windows of container have not been resized yet. 의 시스템 이벤트를 매핑합니다. 
        ///발생 시 매핑된 OnBeforeMonitorDpiChangedEventHandler 델리게이트가 호출됩니다.
        /// </summary>
        public virtual void OnBeforeMonitorDpiChanged(int oldDPI, int newDPI)
        {
            // Raised before the container windows are resized, so handlers still see the layout at
            // oldDPI. For example, moving from 96 to 144 gives a scale factor of 144 / 96 = 1.5.
            IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent e = new IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent(oldDPI, newDPI);
            this.parent.RaiseOnOnBeforeMonitorDpiChanged(parent, e);
        }
        
        /// <summary>
        ///Event 'OnClick' raised when mouse left button is clicked. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnClick()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnClick(parent, e);
        }
        
        /// <summary>
        ///Event 'OnCreate' raised when container already been created. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnCreate()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnCreate(parent, e);
        }
        
        /// <summary>
        ///Event 'OnDblClick' raised when user double-clicked mouse of back ground of container. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnDblClick()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnDblClick(parent, e);
        }
        
        /// <summary>
        ///Event 'OnDestroy' raised when container is released. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnDestroy()
        {
            // The last event before the container is released. Handlers that run after this should
            // not rely on the control still being usable.
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnDestroy(parent, e);
        }
        
        /// <summary>
        ///Event 'OnDeactivate' raised when container lose focus. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnDeactivate()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnDeactivate(parent, e);
        }
        
        /// <summary>
        ///Event 'OnKeyPress' raised when key is pressed. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnKeyPress(ref short key)
        {
            // The control passes the key by reference, so it is copied into a mutable field first.
            // Handlers may overwrite e.key, and the value is read back afterwards.
            IMS_SMS_BANEvents_OnKeyPressEvent e = new IMS_SMS_BANEvents_OnKeyPressEvent(key);
            this.parent.RaiseOnOnKeyPress(parent, e);
            // Writes the possibly changed key back through the ref parameter, so the control sees
            // the handler's replacement. Without this line, edits made by handlers would be lost.
            // If no handler changes it, the original value returns unchanged.
            key = e.key;
        }
        
        /// <summary>
        ///Event 'OnMouseEnter' raised when mouse pointer coming into container. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnMouseEnter()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnMouseEnter(parent, e);
        }
        
        /// <summary>
        ///Event 'OnMouseLeave' raised when mouse pointer leave container. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnMouseLeave()
        {
            System.EventArgs e = new System.EventArgs();
            this.parent.RaiseOnOnMouseLeave(parent, e);
        }
        
        /// <summary>
        ///Event 'OnPaint' raised when client area of container need paint. 의 이벤트 핸들러 시스템 델리게이트를 맵핑합니다.
        /// </summary>
        public virtual void OnPaint()
        {
            System.EventArgs e = new System.EventArgs();
            // Raised on each repaint request, so handlers run as often as the control paints and
            // should stay short.
            this.parent.RaiseOnOnPaint(parent, e);
        }
    }
}
