/*
 * One named form field whose Type says whether it holds a string, a file or raw bytes in
 * FieldBytes; the constructor only ever sets File or String, so Bytes must be assigned afterwards.
 */
namespace ElviDor.Models
{
    public class MultipartFormData
    {
        public enum EType
        {
            File,
            Bytes,
            String
        }

        public MultipartFormData(string fieldName, string fieldValue, bool isFile)
        {
            FieldName = fieldName;
            FieldValue = fieldValue;
            Type = isFile ? EType.File : EType.String;
        }

        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public byte[] FieldBytes { get; set; }
        public EType Type { get; set; }
    }
}
