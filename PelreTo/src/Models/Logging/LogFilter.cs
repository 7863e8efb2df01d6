using System;

namespace PelreTo.Models.Logging
{
    /// <summary>
    /// جستجو و فیلتر
    /// </summary>
    public class LogFilter
    {
        /// <summary>
        /// بازه زمانی
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// به تاریخ
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// جستجو در متن
        /// </summary>
        public string? SearchText { get; set; }

        /// <summary>
        /// فرمت پیام
        /// </summary>
        public string? LogLevel { get; set; }

        /// <summary>
        /// شماره سشن
        /// </summary>
        public string? SessionId { get; set; }

        /// <summary>
        /// نام دستگاه
        /// </summary>
        public string? DeviceName { get; set; }

        /// <summary>
        /// شماره نمونه
        /// </summary>
        public string? SampleId { get; set; }

        /// <summary>
        /// جهت تبادل InBound, OutBound]
        /// </summary>
        public string? Direction { get; set; }

        /// <summary>
        /// نام طرف مقابل
        /// </summary>
        public string? ParticipantName { get; set; }



        /// <summary>
        /// نوع سشن
        /// </summary>
        public string? SessionType { get; set; }

        /// <summary>
        /// نام entity مرتبط (مثال: localhost)
        /// </summary>
        public string? EntityName { get; set; }

        /// <summary>
        /// کامپوننت مربوط به لاگ چلی لپ اس مثال پروسس چرخشی
        /// </summary>
        public string? Component { get; set; }

        /// <summary>
        /// Treats empty strings the same as null, so a filter holding only "" values still counts
        /// as empty.
        /// </summary>
        public bool IsEmpty()
        {
            return !FromDate.HasValue &&
                   !ToDate.HasValue &&
                   string.IsNullOrEmpty(SearchText) &&
                   string.IsNullOrEmpty(LogLevel) &&
                   string.IsNullOrEmpty(SessionId) &&
                   string.IsNullOrEmpty(DeviceName) &&
                   string.IsNullOrEmpty(SampleId) &&
                   string.IsNullOrEmpty(Direction) &&
                   string.IsNullOrEmpty(ParticipantName) &&
                    string.IsNullOrEmpty(EntityName) &&
                   string.IsNullOrEmpty(SessionType) &&
                    string.IsNullOrEmpty(Component);
        }

        /// <summary>
        /// ایجاد فیلتر پیش‌فرض (امروز)
        /// </summary>
        public static LogFilter CreateDefault()
        {
            // Sets a rolling window of the last 24 hours from now, not midnight today, and leaves
            // ToDate open. For example, at 10:00 it starts from 10:00 the day before.
            return new LogFilter
            {
                FromDate = DateTime.Now.AddDays(-1)
            };
        }

        /// <summary>
        /// پاک کردن همه فیلترها
        /// </summary>
        public void Reset()
        {
            // Resets every criterion to null, so IsEmpty returns true afterwards. CreateDefault,
            // by contrast, sets FromDate.
            FromDate = null;
            ToDate = null;
            SearchText = null;
            LogLevel = null;
            SessionId = null;
            DeviceName = null;
            SampleId = null;
            Direction = null;
            ParticipantName = null;
            EntityName = null;
            SessionType = null;
            Component = null;
        }
    }
}
