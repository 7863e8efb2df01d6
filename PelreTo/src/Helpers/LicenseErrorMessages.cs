/*
 * Turns a licence error kind into the pair of texts shown to the user. It uses one switch
 * expression, with no state and no side effects, and callers get both languages at once and pick
 * the one to show.
 */
using PelreTo.Enums.UI;

namespace PelreTo.Helpers
{
    /// <summary>
    /// User-facing texts for each licence error: the local-language message (Arabic, the language of
    /// the seed data) and its English form.
    /// </summary>
    public static class LicenseErrorMessages
    {
        /// <summary>
        /// Returns both forms as a tuple so they stay paired. A LicenseErrorType member with no row
        /// here gets the generic unknown-error pair rather than an exception.
        /// </summary>
        public static (string Message, string MessageEn) GetMessages(LicenseErrorType errorType)
        {
            // The discard arm catches every value not listed, including numbers cast to the enum
            // that name no member. The method therefore never throws and never returns null texts.
            return errorType switch
            {
                LicenseErrorType.Expired => ("انتهت صلاحية الترخيص.", "The license has expired."),
                LicenseErrorType.Disabled => ("تم تعطيل الترخيص من قبل المسؤول.", "The license has been disabled by the administrator."),
                LicenseErrorType.NoLicense => ("لا يوجد ترخيص صالح على هذا الجهاز.", "No valid license is installed on this machine."),
                LicenseErrorType.ReassignmentBlocked => ("لا يمكن نقل الترخيص إلى هذا الجهاز الآن.", "The license cannot be moved to this machine yet."),
                LicenseErrorType.ServerMismatch => ("الترخيص مسجل لجهاز آخر.", "The license is registered to another machine."),
                LicenseErrorType.ConnectionError => ("تعذر الاتصال بخادم الترخيص.", "Cannot connect to the license server."),
                LicenseErrorType.MinimumVersionRequired => ("يلزم تحديث البرنامج إلى إصدار أحدث.", "A newer version of the software is required."),
                LicenseErrorType.NoLicenseKey => ("لم يتم إدخال مفتاح الترخيص.", "No license key has been entered."),
                LicenseErrorType.NotFoundOnServer => ("لم يتم العثور على الترخيص على الخادم.", "The license was not found on the license server."),
                LicenseErrorType.SoftwareTemporarilyUnavailable => ("البرنامج غير متاح مؤقتاً.", "The software is temporarily unavailable."),
                _ => ("حدث خطأ غير معروف في الترخيص.", "An unknown license error occurred.")
            };
        }
    }
}
