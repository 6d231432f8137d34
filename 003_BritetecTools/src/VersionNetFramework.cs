/*
 * Reports the version of the running common language runtime, read from Environment.Version, in
 * two forms: the raw version string, or a short label picked from a fixed list of thresholds. The
 * two methods share no state and can be called in any order. Each reads Environment.Version
 * itself. The label method tests its conditions from top to bottom and returns at the first match,
 * so a condition's position in the list decides which label wins when several would match.
 */
using System;

namespace Britetec.Tools
{
    /// <summary>
    /// Класс с информацией о версии .NET Framework
    /// </summary>
    public static class VersionNetFramework
    {
        /// <summary>
        /// Получить версию с помощью Environment
        /// Возвращает только значения, подобные '4.8.0.42000'
        /// </summary>
        /// <returns></returns>
        public static string GetVersion()
        {
            // Environment.Version is the version of the runtime executing this code, not the
            // version the project was built against.
            var version = Environment.Version;
            // Version.ToString joins the defined components with dots, for example
            // 4.0.30319.42000; no mapping to a label happens here.
            return version.ToString();
        }

        /// <summary>
        /// Получить описание версии с помощью Environment
        /// </summary>
        /// <returns></returns>
        public static string GetVersionDescription()
        {
            // The four components are copied into locals once, so every test below compares the
            // same integers.
            var major = Environment.Version.Major;
            var minor = Environment.Version.Minor;
            var build = Environment.Version.Build;
            var revision = Environment.Version.Revision;

            // Each condition compares every component to its own threshold separately, rather than
            // comparing whole versions in order. For example, 4.0.30319.42000 passes all four
            // tests and returns "4.8" here.
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 42000)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 34209)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 34209)
            {
                return "4.8";
            }

            // Only revisions below 34209 get this far. For example, 4.0.30319.34100 fails the
            // tests above and passes revision >= 34014, giving "4.8".
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 34014)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 18444)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 18408)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 18063)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 18052)
            {
                return "4.8";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 18010)
            {
                return "4.8";
            }

            // Any revision of 18010 or more has already returned "4.8", so with build 30319 this
            // group sees revisions below that. For example, 4.0.30319.17929 returns "4.7.2".
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 17929)
            {
                return "4.7.2";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 17626)
            {
                return "4.7.2";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 17020)
            {
                return "4.7.2";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 2034)
            {
                return "4.7.2";
            }

            // Revisions of 2034 and above were taken by the "4.7.2" tests, so the "4.7.1" tests
            // here cover revisions 1008 through 2033.
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 1026)
            {
                return "4.7.1";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 1022)
            {
                return "4.7.1";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 1008)
            {
                return "4.7.1";
            }

            // From here to the test on revision >= 1, any major 4 runtime with build 30319 and a
            // revision from 1 to 1007 returns "4.7".
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 544)
            {
                return "4.7";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 447)
            {
                return "4.7";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 431)
            {
                return "4.7";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 296)
            {
                return "4.7";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 276)
            {
                return "4.7";
            }

            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 269)
            {
                return "4.7";
            }

            // With revision >= 1 as the only remaining bound, a runtime with major of at least 4
            // and build of at least 30319 gets past this point only if its revision is 0 or lower.
            if (major >= 4 && minor >= 0 && build >= 30319 && revision >= 1)
            {
                return "4.7";
            }

            // The build threshold now falls step by step while revision must stay at least 1. For
            // example, 4.0.30200.5 passes build >= 30128 and returns "4.6.2".
            if (major >= 4 && minor >= 0 && build >= 30128 && revision >= 1)
            {
                return "4.6.2";
            }

            // Builds from 20506 up to 30127, with revision at least 1, give "4.6.1" through this
            // test or the next one.
            if (major >= 4 && minor >= 0 && build >= 21006 && revision >= 1)
            {
                return "4.6.1";
            }

            if (major >= 4 && minor >= 0 && build >= 20506 && revision >= 1)
            {
                return "4.6.1";
            }

            // Builds from 11001 up to 20505 give "4.6", provided the revision is at least 1.
            if (major >= 4 && minor >= 0 && build >= 11001 && revision >= 1)
            {
                return "4.6";
            }

            // These tests need minor >= 5, so a version like 4.0.x.y fails all of them and moves
            // on. For example, 3.5.30729.5420 returns "4.5.1" here.
            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 5420)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 5004)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 4466)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 4926)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 4918)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 196)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30729 && revision >= 1)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 30428 && revision >= 1)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 21022 && revision >= 8)
            {
                return "4.5.1";
            }

            if (major >= 3 && minor >= 5 && build >= 20706 && revision >= 1)
            {
                return "4.5.1";
            }

            // Revision >= 0 sets no real lower bound on the revision, so any build of at least
            // 20526 with major >= 3 and minor >= 5 that gets this far returns "4.5.1".
            if (major >= 3 && minor >= 5 && build >= 20526 && revision >= 0)
            {
                return "4.5.1";
            }

            // The minor threshold drops back to 0 here. For example, 3.0.6920.1500 returns "4.5".
            if (major >= 3 && minor >= 0 && build >= 6920 && revision >= 1500)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 0 && build >= 4506 && revision >= 4926)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 4918)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 2152)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 2123)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 2062)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 590)
            {
                return "4.5";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 577)
            {
                return "4.5";
            }

            // Revisions of 577 and above on build 4506 returned "4.5" above, so this test and the
            // next give "4.0.1" for revisions 25 through 576. For example, 3.5.4506.30 returns
            // "4.0.1".
            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 30)
            {
                return "4.0.1";
            }

            if (major >= 3 && minor >= 5 && build >= 4506 && revision >= 25)
            {
                return "4.0.1";
            }

            // The major threshold falls to 2 with build 50727. Every revision of 26 and above maps
            // to "4.0". For example, 2.0.50727.3053 fails the tests for 4927 through 3074 and
            // matches at the test for 3053.
            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 4927)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 4918)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 4200)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 3603)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 3082)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 3074)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 3053)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 3031)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 1434)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 1433)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 1378)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 1366)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 867)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 832)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 762)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 312)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 42)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50727 && revision >= 26)
            {
                return "4.0";
            }

            // This test and the next do not check the revision at all. So 2.0.50727.0, which
            // failed every test above because of its revision, returns "4.0" here.
            if (major >= 2 && minor >= 0 && build >= 50712)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50215)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50601 && revision >= 0)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 50215 && revision >= 44)
            {
                return "4.0";
            }

            // Builds from 50110 to 50214 need revision >= 28 to get "4.0" here.
            if (major >= 2 && minor >= 0 && build >= 50110 && revision >= 28)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 41115 && revision >= 19)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 40903 && revision >= 0)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 40607 && revision >= 85)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 40607 && revision >= 42)
            {
                return "4.0";
            }

            if (major >= 2 && minor >= 0 && build >= 40607 && revision >= 16)
            {
                return "4.0";
            }

            // Major >= 0 and minor >= 0 place no limit on those components, so only the build and
            // revision decide. For example, 1.0.40301.9 returns "4.0".
            if (major >= 0 && minor >= 0 && build >= 40301 && revision >= 9)
            {
                return "4.0";
            }

            // This needs minor >= 2, so a runtime with minor 0 or 1 skips both "3.5" tests. For
            // example, 1.2.30703.27 returns "3.5".
            if (major >= 1 && minor >= 2 && build >= 30703 && revision >= 27)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 2 && build >= 21213 && revision >= 1)
            {
                return "3.5";
            }

            // Revisions of 2443 and above on build 4322 give "3.0". The following tests then give
            // "3.5" for revisions from 510 up to 2442. For example, 1.1.4322.573 returns "3.5".
            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 2443)
            {
                return "3.0";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 2407)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 2407)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 2379)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 2032)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 573)
            {
                return "3.5";
            }

            if (major >= 1 && minor >= 1 && build >= 4322 && revision >= 510)
            {
                return "3.5";
            }

            // On build 3705 a revision of 6018 or more gives "2.0", and revisions 209 through 6017
            // give "3.0" in the two tests after this one.
            if (major >= 1 && minor >= 0 && build >= 3705 && revision >= 6018)
            {
                return "2.0";
            }

            if (major >= 1 && minor >= 0 && build >= 3705 && revision >= 288)
            {
                return "3.0";
            }

            if (major >= 1 && minor >= 0 && build >= 3705 && revision >= 209)
            {
                return "3.0";
            }

            // Revision >= 0 means any remaining build-3705 runtime with a non-negative revision
            // below 209 returns "2.0".
            if (major >= 1 && minor >= 0 && build >= 3705 && revision >= 0)
            {
                return "2.0";
            }

            // Builds from 3512 to 3704, with major >= 1 and minor >= 0, return "3.0" whatever
            // their non-negative revision.
            if (major >= 1 && minor >= 0 && build >= 3512 && revision >= 0)
            {
                return "3.0";
            }

            if (major >= 1 && minor >= 0 && build >= 2914 && revision >= 16)
            {
                return "3.0";
            }

            // For example, 1.0.2204.21 passes every threshold here and returns "2.0".
            if (major >= 1 && minor >= 0 && build >= 2204 && revision >= 21)
            {
                return "2.0";
            }

            // Any version that matched none of the tests above falls through to "2.0", so the
            // method always returns a label and never returns null.
            return "2.0";
        }
    }
}
