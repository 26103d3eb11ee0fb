namespace PrilaVia
{
    // Advice for id-server replies that never reach this PC (reply test TcpLost, lost TOO_FREQUENT replies).
    internal static class MilelixReplyLoss
    {
        /// <summary>
        /// Steps shown when no TCP reply of the id servers arrives.
        /// </summary>
        internal static string Steps()
        {
            return "۱) مودم یا روتر را یک بار خاموش و روشن کنید. ۲) VPN، فیلترشکن یا پروکسی را ببندید. " +
                "۳) در آنتی‌ویروس یا فایروال، برنامهٔ درسان‌دسک را مجاز کنید (یا محافظت شبکهٔ آن را یک بار موقتاً خاموش کنید). " +
                "۴) یک بار با اینترنت دیگری (مثلاً هات‌اسپات گوشی) امتحان کنید؛ اگر آنجا کار کرد، جلوی پاسخ‌ها در همین شبکه گرفته می‌شود. " +
                "۵) در شبکهٔ اداره از مدیر شبکه بخواهید پاسخ‌های برگشتی سرورهای درسان (" + MilelixServers.AdminAddresses + ") " + MilelixServers.PortRule +
                " را به این رایانه برساند (در Application Control یا IPS، RustDesk / Remote Access را مسدود نکند).";
        }

        /// <summary>
        /// Solution for TOO_FREQUENT answers caused by lost replies.
        /// </summary>
        internal static string TooFrequentSolution()
        {
            return "پاسخ سرور شناسه به ثبت این رایانه به آن نمی‌رسد، برنامه ثبت را پیاپی تکرار می‌کند و سرور آن را «بیش از حد» (TOO_FREQUENT) می‌شمارد؛ " +
                "این ربطی به شناسه ندارد و عوض کردن شناسه یا نصب دوباره لازم نیست. راه‌حل، رساندن پاسخ سرورهاست: " + Steps() +
                " پس از آن یک دقیقه صبر کنید تا ثبت خودش انجام شود.";
        }
    }
}
