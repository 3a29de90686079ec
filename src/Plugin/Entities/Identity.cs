/*
 * Pairs a code with a type. The constructor lower-cases the type once, so Type never depends on
 * the caller's casing, and a null type throws NullReferenceException.
 */
using System;

namespace Plugin.Entities
{
    public class Identity
    {
        private string _code = "";
        private string _type = "";

        public Identity (string code, string type)
        {
            _code = code;
            _type = type.ToLower();
        }

        public string Code { get { return _code; } }

        public string Type { get { return _type; } }
    }
}
