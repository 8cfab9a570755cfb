/*
 * Instantiates a type by reflection for the Adb layer, picking a constructor by whether the type
 * derives from AdbBaseRecord. It returns null when no suitable constructor exists, so callers must
 * check the result.
 */
using System;


namespace BelneLia.Adb.CsLayer
{
    public abstract class DelayedAction
    {
        public abstract void Execute();
    }

    public static class AdbExtensions
    {
        public static Object Create(this Type t, AdbBaseRecord parent)
        {
            // Uses the parent's own Top, with no guid and an output of zero.
            return Create(t, parent.Top, parent, null);
        }
        public static Object Create(this Type t, AdbTop top, AdbBaseRecord parent, Guid? guid, int output=0)
        {
            Object o = null;
            // Record subclasses are built from top and guid only, so parent is not passed to them.
            if (t.IsSubclassOf(typeof(AdbBaseRecord)))
            {
                var c = t.GetConstructor(new Type[] { typeof(AdbTop), typeof(Guid?) });
                if (c != null)
                {
                    o = c.Invoke(new Object[] { top, guid });
                    // Zero leaves CreatedForOutput at whatever the constructor set.
                    if (output != 0)
                    {
                        var a1 = o as AdbBaseRecord;
                        if (a1 != null)
                        {
                            a1.CreatedForOutput = output;
                        }
                    }
                }
            }
            else
            {
                // A parameterless constructor wins over the (AdbTop, AdbBaseRecord) one.
                var c = t.GetConstructor(new Type[] { });
                if (c != null)
                {
                    o = c.Invoke(null);
                }
                else
                {
                    c = t.GetConstructor(new Type[] { typeof(AdbTop), typeof(AdbBaseRecord) });
                    if (c != null)
                    {
                        o = c.Invoke(new Object[] { top, parent });
                    }
                }
            }
            return o;
        }
    }
}
