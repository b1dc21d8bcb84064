/*
 * Wraps an object of type T as a dynamic object that forwards property reads, property writes and
 * method calls to it by reflection, and times each one. Each forwarded access holds a lock on the
 * wrapped object. Under that lock it looks up or creates the CallRecord for the member name,
 * restarts that record's stopwatch and makes the reflective call. In a finally block it then stops
 * the watch and adds the elapsed milliseconds. A static counter tracks how deeply profiled
 * accesses are nested.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace AlbeRix.Debugging
{
    public class InterfaceProfiler<T> : DynamicObject
    {
        private readonly T WrappedObject;
        /// <summary>
        /// Holds one record per member name, created on first use, so a property and a method with
        /// the same name share a record.
        /// </summary>
        private readonly Dictionary<string, CallRecord> MemberCallRecords;

        private InterfaceProfiler(T obj)
        {
            this.WrappedObject = obj;
            this.MemberCallRecords = new Dictionary<string, CallRecord>();
        }

        /// <summary>
        /// Returns obj itself cast to U, or null when obj is not a U. No InterfaceProfiler instance
        /// is created here.
        /// </summary>
        public static U Wrap<U>(T obj) where U : class
        {
            return (object)obj as U;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // The lock is held across the record lookup, the reflective call and the timing
            // update.
            lock ((object)WrappedObject)
            {
                var callRecord = GetCallRecord(binder.Name);

                StartCallRecord(callRecord, null);
                try
                {
                    // An exception thrown by the property itself is passed on. Any other
                    // failure, such as a missing property, returns false, so the dynamic binder
                    // reports the member as unresolved.
                    result = WrappedObject.GetType().GetProperty(binder.Name).GetValue(WrappedObject);
                    return true;
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the property's own exception with its original stack trace instead
                    // of the reflection wrapper. The throw after it only satisfies C# flow rules,
                    // since Throw() does not return.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                catch
                {
                    result = null;
                    return false;
                }
                finally
                {
                    // Runs on success, failure and rethrow alike, so every attempt is counted and
                    // timed, even one that resolves to nothing.
                    StopCallRecord(callRecord, null);
                }
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            lock ((object)WrappedObject)
            {
                var callRecord = GetCallRecord(binder.Name);

                StartCallRecord(callRecord, null);
                try
                {
                    // A missing property makes GetProperty return null, and the resulting
                    // NullReferenceException lands in the bare catch. A value of the wrong type
                    // ends there too, and the setter then reports false.
                    WrappedObject.GetType().GetProperty(binder.Name).SetValue(WrappedObject, value);
                    return true;
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    StopCallRecord(callRecord, null);
                }
            }
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            lock ((object)WrappedObject)
            {
                var callRecord = GetCallRecord(binder.Name);

                // args is passed unchanged to Invoke and to the start and stop helpers, which do
                // not read it.
                StartCallRecord(callRecord, args);
                try
                {
                    // Lookup is by name only, so an overloaded method name makes GetMethod throw,
                    // and that call then fails as unresolved. An exception thrown by the method
                    // itself is passed on.
                    result = WrappedObject.GetType().GetMethod(binder.Name).Invoke(WrappedObject, args);
                    return true;
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                catch
                {
                    result = null;
                    return false;
                }
                finally
                {
                    StopCallRecord(callRecord, args);
                }
            }
        }

        private CallRecord GetCallRecord(string name)
        {
            CallRecord callRecord;
            if (!MemberCallRecords.TryGetValue(name, out callRecord))
            {
                callRecord = new CallRecord(name);
                MemberCallRecords.Add(name, callRecord);
            }

            return callRecord;
        }

        private static readonly object indentLock = new object();
        /// <summary>
        /// Being static in a generic class, this one depth is shared by all profilers with the same
        /// T. It rises by one when an access starts and falls by one when it stops, so a nested
        /// profiled call sees a larger value. Its updates go through indentLock so increments from
        /// different threads are not lost.
        /// </summary>
        private static volatile int indent = 0;

        private void StartCallRecord(CallRecord callRecord, object[] args)
        {
            lock (indentLock)
            {
                indent++;
            }

            // Restart zeroes the watch and starts it, so each call is measured from here alone and
            // not added to earlier runs.
            callRecord.StopWatch.Restart();
        }

        private void StopCallRecord(CallRecord callRecord, object[] args)
        {
            callRecord.StopWatch.Stop();
            // ElapsedMilliseconds truncates, so a call under 1 ms adds 0. For example, calls of 3
            // ms and 7 ms leave Count 2, TotalTime 10 and LongestTime 7.
            var elapsedMilliseconds = callRecord.StopWatch.ElapsedMilliseconds;
            callRecord.Count += 1;
            callRecord.TotalTime += elapsedMilliseconds;
            if (elapsedMilliseconds > callRecord.LongestTime)
                callRecord.LongestTime = elapsedMilliseconds;

            lock (indentLock)
            {
                indent--;
            }
        }

        private string Indent()
        {
            // Pads an empty string to the current depth in spaces, so a depth of 2 gives two
            // spaces.
            return "".PadLeft(indent);
        }

        /// <summary>
        /// Joins arguments with commas and wraps strings in double quotes, so the arguments on (a
        /// string) and 5 give "on",5. Null or empty args give an empty string.
        /// </summary>
        private string ArgString(object[] args)
        {
            if ((args == null) || (args.Length == 0))
                return string.Empty;

            var sb = new StringBuilder();
            foreach (object arg in args)
            {
                if (sb.Length > 0) 
                {
                    sb.Append(",");
                }

                if (arg is string)
                {
                    sb.Append('"').Append((string)arg).Append('"');
                }
                else
                {
                    sb.Append(arg.ToString());
                }
            }

            return sb.ToString();
        }
    }
}
