/*
 * Holds one form entry as a key and value, treated as a file whenever a non-blank file name is
 * set.
 */
namespace Common.CommonUtil
{
    public class FormItemModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string FileName { get; set; }
        public bool IsFile
        {
            get
            {
                return !string.IsNullOrWhiteSpace(FileName);
            }
        }
    }
}
