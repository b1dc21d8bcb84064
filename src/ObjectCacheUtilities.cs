/*
 * Turns a list of argument values into one bracketed string usable as a cache key. Each value is
 * tagged with its kind, so the string "5" and the integer 5 give different text. Collections are
 * flattened recursively, with each nested value in its own brackets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace AlbeRix
{
    public static class ObjectCacheUtilities
    {

        public static string BuildKey(params object[] objects)
        {
            return ObjectToString(0, objects);
        }
        private static string ObjectToString(int depth, params object[] objects)
        {
            // Nesting deeper than 32 levels contributes an empty string instead of recursing
            // further, which bounds self-referencing collections.
            if (depth > 32) return string.Empty;
            
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            foreach (object o in objects)
            {
                // Before the first value only the opening bracket is present, so commas fall only
                // between values; BuildKey("a", 5, null) gives [S:a,I32:5,*].
                if (sb.Length>1)
                {
                    sb.Append(',');
                }
                if (o == null)
                {
                    sb.Append("*");
                }
                else
                {

                    // Strings are tested before the collection branches because a string is also
                    // IEnumerable and would otherwise be written character by character.
                    if (o is string)
                    {
                        sb.Append("S:");
                        sb.Append((string)o);
                    }
                    else
                        if (o is bool)
                    {
                        sb.Append("B:");
                        sb.Append(((bool)o).ToString());
                    }
                    else
                            if (o is Int16)
                    {
                        sb.Append("I16:");
                        sb.Append(((Int16)o).ToString());
                    }
                    else
                                if (o is Int32)
                    {
                        sb.Append("I32:");
                        sb.Append(((Int32)o).ToString());
                    }
                    else
                                    if (o is Int64)
                    {
                        sb.Append("I64:");
                        sb.Append(((Int64)o).ToString());
                    }
                    else
                        if (IsInstanceOfType(typeof(IDictionary), o, true))
                    {
                        // Dictionaries are checked before plain IEnumerable since every
                        // IDictionary is also enumerable. Keys use ToString while values recurse,
                        // so a map of x to 1 gives [KV:x=[I32:1]].
                        sb.Append("KV:");
                        int n = 0;
                        foreach (DictionaryEntry d in (IDictionary)o)
                        {
                            n++;
                            if (n > 1) sb.Append('|');
                            sb.Append(d.Key.ToString());
                            sb.Append('=');
                            sb.Append(ObjectToString(depth + 1,d.Value));
                        }    
                    }
                    else
                            if (IsInstanceOfType(typeof(IEnumerable), o, true))
                    {
                        // Each element recurses one level deeper and elements are joined with a
                        // pipe, so a list of 1 and 2 gives [E:[I32:1]|[I32:2]].
                        sb.Append("E:");
                        int n = 0;
                        foreach (object oe in (IEnumerable)o)
                        {
                            n++;
                            if (n > 1) sb.Append('|');
                            sb.Append(ObjectToString(depth + 1, oe));
                        }
                    }
                    else
                    {
                        sb.Append("O:");
                        sb.Append(o.ToString());
                    }
                }
            }
            sb.Append(']');
            return sb.ToString();
        }  
        /// <summary>
        /// Walks the instance's type and every base type. It matches an implemented interface equal
        /// to genericType or, when genericType is an open generic definition, any constructed form
        /// of it among the interfaces or the types themselves.
        /// </summary>
        private static bool IsInstanceOfType(System.Type genericType, object instance, bool checkInterfaces)
        {
            Type type = instance.GetType();
            while (type != null)
            {
                if (checkInterfaces)
                {
                    foreach (var intType in type.GetInterfaces())
                    {
                        if (intType == genericType
                            || (intType.IsGenericType
                                && intType.GetGenericTypeDefinition() == genericType))
                        {
                            return true;
                        }
                    }

                }
                if (type.IsGenericType
                    && type.GetGenericTypeDefinition() == genericType)
                {
                    return true;
                }
                type = type.BaseType;
            }
            return false;
        }

    }
}
