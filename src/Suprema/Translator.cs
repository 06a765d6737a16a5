/*
 * Converts Suprema schedule structures between their CSP_ and CXX_ forms. Translate calls
 * Util.TranslatePrimitive, then uses reflection to look for a Translate_ overload whose two by-ref
 * parameters match T0 and T1. When one exists, its return value becomes output.
 */
using System;
using System.Reflection;

namespace Suprema
{
    public class Translator<TSource, TOutput>
    {
        public void Translate<T0, T1>(ref T0 src, ref T1 output)
        {
            Util.TranslatePrimitive(ref src, ref output);

            Type tt = typeof(Translator<T0, T1>);
            MethodInfo method = tt.GetMethod("Translate_", new Type[] { typeof(T0).MakeByRefType(), typeof(T1).MakeByRefType() });
            if (method != null)
            {
                // Invoke writes ref results into its argument array, not into src or output, which
                // is why each Translate_ overload returns output.
                output = (T1)method.Invoke(this, new object[] { src, output });
            }
        }

        public CXX_BS2Schedule Translate_(ref CSP_BS2Schedule src, ref CXX_BS2Schedule output)
        {
            Util.TranslatePrimitive(ref src, ref output);
            
            byte[] scheduleUnionInByte = new byte[0];
            if (src.isDaily != 0)
                scheduleUnionInByte = Util.StructToBytes(ref src.scheduleUnion.daily);
            else
                scheduleUnionInByte = Util.StructToBytes(ref src.scheduleUnion.weekly);

            // Clearing first leaves zeros in any bytes past the copied daily or weekly schedule.
            // Array.Copy throws if the serialized schedule is longer than the union array.
            Array.Clear(output.scheduleUnion, 0, output.scheduleUnion.Length);
            Array.Copy(scheduleUnionInByte, output.scheduleUnion, scheduleUnionInByte.Length);
            return output;
        }

        public CSP_BS2Schedule Translate_(ref CXX_BS2Schedule src, ref CSP_BS2Schedule output)
        {
            Util.TranslatePrimitive(ref src, ref output);
            
            if (src.isDaily != 0)
                output.scheduleUnion.daily = Util.BytesToStruct<BS2DailySchedule>(ref src.scheduleUnion);
            else
                output.scheduleUnion.weekly = Util.BytesToStruct<BS2WeeklySchedule>(ref src.scheduleUnion);
            
            return output;
        }
    }
}
