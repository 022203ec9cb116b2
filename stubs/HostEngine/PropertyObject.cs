// Stand-in for the host engine's PropertyObject: a live tree of containers, numbers, booleans,
// strings, references and arrays, looked up with strings such as "A.B[2].C".
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Number,
        PropValType_String,
        PropValType_Boolean,
        PropValType_Container,
        PropValType_Reference,
    }

    public class PropertyObject
    {
        private const int InsertIfMissing = 1;
        private static readonly object sLock = new object();
        private static readonly Regex sLookupToken = new Regex(@"\[(\d+)\]|[^.\[\]]+");
        private readonly PropertyValueTypes mType;
        private readonly Dictionary<string, PropertyObject> mFields;
        private readonly List<PropertyObject> mElements;
        private object mValue;

        internal PropertyObject(PropertyValueTypes type, bool isArray)
        {
            mType = type;
            if (isArray)
            {
                mElements = new List<PropertyObject>();
            }
            else if (type == PropertyValueTypes.PropValType_Container)
            {
                mFields = new Dictionary<string, PropertyObject>();
            }
            else
            {
                mValue = type == PropertyValueTypes.PropValType_Number ? 0.0 : type == PropertyValueTypes.PropValType_Boolean ? false : type == PropertyValueTypes.PropValType_String ? string.Empty : null;
            }
        }

        // Follows the lookup from this object. A missing property is created when insert is set,
        // else the result is null. A replacement is stored as the last property of the lookup.
        private PropertyObject Find(string lookup, bool insert, PropertyValueTypes type, PropertyObject replacement = null)
        {
            PropertyObject node = this;
            MatchCollection tokens = sLookupToken.Matches(lookup);
            for (int i = 0; i < tokens.Count; i++)
            {
                if (node.mType == PropertyValueTypes.PropValType_Reference && node.mElements == null && node.mValue is PropertyObject referenced)
                {
                    node = referenced;
                }
                bool last = i == tokens.Count - 1;
                PropertyObject next = null;
                if (tokens[i].Groups[1].Success)
                {
                    int index = int.Parse(tokens[i].Groups[1].Value);
                    if (node.mElements == null || index >= node.mElements.Count)
                    {
                        return null;
                    }
                    if (last && replacement != null)
                    {
                        node.mElements[index] = replacement;
                    }
                    next = node.mElements[index];
                }
                else if (node.mFields != null)
                {
                    string name = tokens[i].Value;
                    if (insert && !node.mFields.ContainsKey(name))
                    {
                        node.mFields.Add(name, new PropertyObject(last ? type : PropertyValueTypes.PropValType_Container, false));
                    }
                    if (last && replacement != null && node.mFields.ContainsKey(name))
                    {
                        node.mFields[name] = replacement;
                    }
                    next = node.mFields.GetValueOrDefault(name);
                }
                if (next == null)
                {
                    return null;
                }
                node = next;
            }
            return node;
        }

        private PropertyObject Get(string lookup, int options = 0, PropertyValueTypes type = PropertyValueTypes.PropValType_Container)
        {
            PropertyObject node = Find(lookup, (options & InsertIfMissing) != 0, type);
            if (node == null)
            {
                throw new COMException("Unknown property: '" + lookup + "'");
            }
            return node;
        }

        private object GetVal(string lookup, PropertyValueTypes type)
        {
            lock (sLock)
            {
                PropertyObject node = Get(lookup);
                if (node.mType != type || node.mElements != null)
                {
                    throw new COMException("The property '" + lookup + "' is not of the type " + type);
                }
                return node.mValue;
            }
        }

        private void SetVal(string lookup, int options, PropertyValueTypes type, object value)
        {
            lock (sLock)
            {
                PropertyObject node = Get(lookup, options, type);
                if (node.mType != type || node.mElements != null)
                {
                    throw new COMException("The property '" + lookup + "' is not of the type " + type);
                }
                node.mValue = value;
            }
        }

        public double GetValNumber(string lookupString, int options)
        {
            return (double)GetVal(lookupString, PropertyValueTypes.PropValType_Number);
        }

        public void SetValNumber(string lookupString, int options, double newValue)
        {
            SetVal(lookupString, options, PropertyValueTypes.PropValType_Number, newValue);
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            return (bool)GetVal(lookupString, PropertyValueTypes.PropValType_Boolean);
        }

        public void SetValBoolean(string lookupString, int options, bool newValue)
        {
            SetVal(lookupString, options, PropertyValueTypes.PropValType_Boolean, newValue);
        }

        public string GetValString(string lookupString, int options)
        {
            return (string)GetVal(lookupString, PropertyValueTypes.PropValType_String);
        }

        public void SetValString(string lookupString, int options, string newValue)
        {
            SetVal(lookupString, options, PropertyValueTypes.PropValType_String, newValue);
        }

        public object GetValInterface(string lookupString, int options)
        {
            return GetVal(lookupString, PropertyValueTypes.PropValType_Reference);
        }

        public void SetValInterface(string lookupString, int options, object newValue)
        {
            SetVal(lookupString, options, PropertyValueTypes.PropValType_Reference, newValue);
        }

        public void SetValInterfaceByOffset(int arrayOffset, int options, object newValue)
        {
            SetVal("[" + arrayOffset + "]", 0, PropertyValueTypes.PropValType_Reference, newValue);
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            lock (sLock)
            {
                return Get(lookupString);
            }
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return GetPropertyObject("[" + arrayOffset + "]", options);
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject newValue)
        {
            lock (sLock)
            {
                if (Find(lookupString, (options & InsertIfMissing) != 0, PropertyValueTypes.PropValType_Container, newValue) == null)
                {
                    throw new COMException("Unknown property: '" + lookupString + "'");
                }
            }
        }

        public bool Exists(string lookupString, int options)
        {
            lock (sLock)
            {
                return Find(lookupString, false, mType) != null;
            }
        }

        public int GetNumElements()
        {
            lock (sLock)
            {
                return mElements.Count;
            }
        }

        // New elements are shaped like the first element, or hold the element type's default value.
        public void SetNumElements(int numElements, int options)
        {
            lock (sLock)
            {
                if (mElements.Count > numElements)
                {
                    mElements.RemoveRange(numElements, mElements.Count - numElements);
                }
                while (mElements.Count < numElements)
                {
                    mElements.Add(mElements.Count > 0 ? mElements[0].Shape() : new PropertyObject(mType, false));
                }
            }
        }

        private PropertyObject Shape()
        {
            PropertyObject copy = new PropertyObject(mType, mElements != null);
            if (mFields != null)
            {
                foreach (KeyValuePair<string, PropertyObject> field in mFields)
                {
                    copy.mFields.Add(field.Key, field.Value.Shape());
                }
            }
            if (mElements != null)
            {
                foreach (PropertyObject element in mElements)
                {
                    copy.mElements.Add(element.Shape());
                }
            }
            return copy;
        }

        // Evaluates the expressions "<lookup>++" and "<lookup>--" on a number property.
        public void EvaluateEx(string expression, int options)
        {
            // Only a trailing ++ or -- on one number property is handled here, and any other
            // expression throws, whereas TestStand's EvaluateEx evaluates full expressions;
            // options is ignored.
            Match match = Regex.Match(expression, @"^\s*(.+?)\s*(\+\+|--)\s*$");
            if (!match.Success)
            {
                throw new COMException("Unsupported expression: " + expression);
            }
            lock (sLock)
            {
                double value = GetValNumber(match.Groups[1].Value, 0);
                SetValNumber(match.Groups[1].Value, 0, match.Groups[2].Value == "++" ? value + 1 : value - 1);
            }
        }
    }
}
