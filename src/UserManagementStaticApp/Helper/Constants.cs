/*
 * Three shared integer constants: default page number 1, default page size 10 and maximum page
 * size 1000.
 */
namespace UserManagementStaticApp.Helper
{
        public static class Constants
        {
            public const int DefaultPageNo = 1;
            public const int DefaultPageSize = 10;
            public const int DefaultMaxPageSize = 1000;
        }
    
}
