/*
 * Wraps a response whose only field, encryptedData, holds a string.
 */
using System;

namespace Plugin.Entities
{
    [Serializable]
    class jsonResponse
    {
        public string encryptedData;
    }
}
