// The wrapper control of the "MS SMS BAN" container, in the place of the one the ActiveX importer generates. Mono has no
// COM and cannot show an AxHost, so it is a plain Control: the events, and the RaiseOnOn... members the sink calls.
namespace AxMS_SMS
{
    using System;
    using System.Windows.Forms;
    
    
    public class AxMS_SMS_BAN : System.Windows.Forms.Control
    {
        
        /// <summary>
        /// This class raises OnActivate only from RaiseOnOnActivate; the same holds for each event
        /// below, which it raises only from its matching RaiseOnOn method.
        /// </summary>
        public event System.EventHandler OnActivate;
        
        public event IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEventHandler OnAfterMonitorDpiChanged;
        
        public event IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEventHandler OnBeforeMonitorDpiChanged;
        
        /// <summary>
        /// The new modifier makes this event hide Control's protected OnClick method. Inside this
        /// class the name OnClick means the event, so Control's own method can only be reached as
        /// base.OnClick.
        /// </summary>
        public new event System.EventHandler OnClick;
        
        public event System.EventHandler OnCreate;
        
        public event System.EventHandler OnDblClick;
        
        public event System.EventHandler OnDestroy;
        
        public event System.EventHandler OnDeactivate;
        
        /// <summary>
        /// This event also hides a Control method of the same name. Its handlers take the event's
        /// own argument type, not KeyPressEventArgs.
        /// </summary>
        public new event IMS_SMS_BANEvents_OnKeyPressEventHandler OnKeyPress;
        
        public new event System.EventHandler OnMouseEnter;
        
        public new event System.EventHandler OnMouseLeave;
        
        /// <summary>
        /// Handlers get plain EventArgs, with no Graphics to draw on, unlike Control's Paint event.
        /// </summary>
        public new event System.EventHandler OnPaint;
        
        /// <summary>
        /// Each RaiseOnOn method calls its event's handlers only when at least one is attached;
        /// with none, the call does nothing. The sender and e pass through unchanged, so handlers
        /// see the caller's sender, which need not be this control.
        /// </summary>
        internal void RaiseOnOnActivate(object sender, System.EventArgs e)
        {
            if ((this.OnActivate != null))
            {
                this.OnActivate(sender, e);
            }
        }
        
        /// <summary>
        /// The DPI argument object reaches the handlers as given; this class never reads it or
        /// builds it.
        /// </summary>
        internal void RaiseOnOnAfterMonitorDpiChanged(object sender, IMS_SMS_BANEvents_OnAfterMonitorDpiChangedEvent e)
        {
            if ((this.OnAfterMonitorDpiChanged != null))
            {
                this.OnAfterMonitorDpiChanged(sender, e);
            }
        }
        
        internal void RaiseOnOnBeforeMonitorDpiChanged(object sender, IMS_SMS_BANEvents_OnBeforeMonitorDpiChangedEvent e)
        {
            if ((this.OnBeforeMonitorDpiChanged != null))
            {
                this.OnBeforeMonitorDpiChanged(sender, e);
            }
        }
        
        /// <summary>
        /// This raises the hiding OnClick event, not Control.Click, so handlers attached to Click
        /// are not called from here.
        /// </summary>
        internal void RaiseOnOnClick(object sender, System.EventArgs e)
        {
            if ((this.OnClick != null))
            {
                this.OnClick(sender, e);
            }
        }
        
        internal void RaiseOnOnCreate(object sender, System.EventArgs e)
        {
            if ((this.OnCreate != null))
            {
                this.OnCreate(sender, e);
            }
        }
        
        internal void RaiseOnOnDblClick(object sender, System.EventArgs e)
        {
            if ((this.OnDblClick != null))
            {
                this.OnDblClick(sender, e);
            }
        }
        
        internal void RaiseOnOnDestroy(object sender, System.EventArgs e)
        {
            if ((this.OnDestroy != null))
            {
                this.OnDestroy(sender, e);
            }
        }
        
        internal void RaiseOnOnDeactivate(object sender, System.EventArgs e)
        {
            if ((this.OnDeactivate != null))
            {
                this.OnDeactivate(sender, e);
            }
        }
        
        /// <summary>
        /// The key argument comes from the caller and goes to the OnKeyPress handlers unchanged.
        /// Control's own KeyPress event is not raised.
        /// </summary>
        internal void RaiseOnOnKeyPress(object sender, IMS_SMS_BANEvents_OnKeyPressEvent e)
        {
            if ((this.OnKeyPress != null))
            {
                this.OnKeyPress(sender, e);
            }
        }
        
        internal void RaiseOnOnMouseEnter(object sender, System.EventArgs e)
        {
            if ((this.OnMouseEnter != null))
            {
                this.OnMouseEnter(sender, e);
            }
        }
        
        internal void RaiseOnOnMouseLeave(object sender, System.EventArgs e)
        {
            if ((this.OnMouseLeave != null))
            {
                this.OnMouseLeave(sender, e);
            }
        }
        
        internal void RaiseOnOnPaint(object sender, System.EventArgs e)
        {
            if ((this.OnPaint != null))
            {
                this.OnPaint(sender, e);
            }
        }
    }
}
