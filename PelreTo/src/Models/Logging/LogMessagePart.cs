using PelreTo.Enums.Logging;

namespace PelreTo.Models.Logging
{
    /// <summary>
    /// قسمت پیام لاگ
    /// </summary>
    public class LogMessagePart
    {
        /// <summary>
        /// نوع پارت
        /// </summary>
        public MessagePartType Type { get; set; }

        /// <summary>
        /// محتوای پارت
        /// </summary>
        public string Content { get; set; } = "";

        /// <summary>
        /// اطلاعات اضافی
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
