/*
 * Checks that AxMS_SMS_BANEventMulticaster, built over an AxMS_SMS_BAN control, turns each
 * IMS_SMS_BANEvents call into the control's matching event, with the control as sender and in call
 * order. It also checks that the key of OnKeyPress travels both ways through the ref parameter.
 */
using System;
using System.Collections.Generic;
using AxMS_SMS;
using Xunit;

namespace Tests
{
    public class AxMSSMSTests
    {
        [Fact]
        public void SinkForwardsEveryEventToTheControlsHandlers()
        {
            using (var control = new AxMS_SMS_BAN())
            {
                var seen = new List<string>();
                // One handler serves the nine argument-free events, so each of them must add
                // exactly one "ok"; a wrong sender shows up as its own entry.
                EventHandler plain = (s, e) => seen.Add(s == control ? "ok" : "wrong sender");
                control.OnActivate += plain; control.OnClick += plain; control.OnCreate += plain; control.OnDblClick += plain;
                control.OnDestroy += plain; control.OnDeactivate += plain; control.OnMouseEnter += plain;
                control.OnMouseLeave += plain; control.OnPaint += plain;
                control.OnAfterMonitorDpiChanged += (s, e) => seen.Add(s == control ? "after " + e.oldDPI + "-" + e.newDPI : "wrong sender");
                control.OnBeforeMonitorDpiChanged += (s, e) => seen.Add(s == control ? "before " + e.oldDPI + "-" + e.newDPI : "wrong sender");
                // The handler overwrites the key, so the assertion on key below holds only if the
                // sink copies the event's value back into its ref parameter.
                control.OnKeyPress += (s, e) => { seen.Add(s == control ? "key " + e.key : "wrong sender"); e.key = (short)'B'; };

                var sink = new AxMS_SMS_BANEventMulticaster(control);
                sink.OnActivate(); sink.OnClick(); sink.OnCreate(); sink.OnDblClick(); sink.OnDestroy(); sink.OnDeactivate();
                sink.OnMouseEnter(); sink.OnMouseLeave(); sink.OnPaint();
                sink.OnBeforeMonitorDpiChanged(96, 144);
                sink.OnAfterMonitorDpiChanged(96, 144);
                short key = (short)'a';
                sink.OnKeyPress(ref key);

                // 97 is the code of 'a'. "before" comes ahead of "after" because the calls were
                // made in that order.
                Assert.Equal(new[] { "ok", "ok", "ok", "ok", "ok", "ok", "ok", "ok", "ok", "before 96-144", "after 96-144", "key 97" }, seen);
                Assert.Equal((short)'B', key);
            }
        }
    }
}
