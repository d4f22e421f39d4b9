// Stand-in for the maker's TubeResources assembly: UserMessages, the culture of the user-message texts.
using System.Globalization;

namespace TubeResources
{
    public static class UserMessages
    {
        /// The culture the messages are looked up in; the thread's UI culture when not set.
        public static CultureInfo Culture { get; set; }

        public static string NO_JOB => "No job";

        public static string ORDER_CHANGE_DURING_PRODUCTION => "The order cannot be changed during production.";
    }
}
