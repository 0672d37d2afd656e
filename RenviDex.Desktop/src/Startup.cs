/*
 * Supports retrying and reporting failures while the app starts. CanRetry combines an attempt
 * limit with a set of HRESULT values, and FailureMessage picks the user-facing text. Record
 * appends a LogLine to startup.log in the profile folder and keeps at most the newest 20 lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenviDex.Desktop {
    internal static class Startup {
        internal const int MaxAttempts = 3;

        internal static bool CanRetry(Exception error, int attempt) {
            // Attempts 1 and 2 may retry; from MaxAttempts on they may not.
            if (attempt >= MaxAttempts) return false;
            // Casting to uint lets the negative int HResult be compared with the hex literals.
            uint hr = unchecked((uint)error.HResult);
            return hr == 0x80004004u || hr == 0x8007139Fu || hr == 0x800700AAu ||
                   hr == 0x80070020u || hr == 0x80010108u || hr == 0x800706BAu || hr == 0x800705B4u;
        }

        internal static string FailureMessage(Exception error) {
            // Otherwise the code is shown as eight uppercase hex digits, so an HResult of
            // -2147467259 prints as "80004005".
            if (error is UnauthorizedAccessException || error.HResult == unchecked((int)0x80070005))
                return "RenviDex의 저장 공간에 접근하지 못했습니다.\n앱을 사용할 수 있는 Windows 계정인지 확인해주세요.";
            return "RenviDex 화면을 시작하지 못했습니다.\n아래 ‘다시 연결’을 눌러주세요.\n오류 코드: " +
                unchecked((uint)error.HResult).ToString("X8");
        }

        internal static string LogLine(string stage, Exception error, int attempt) {
            // The timestamp is UTC in round-trip ISO 8601 format.
            return DateTime.UtcNow.ToString("O") + " " + stage + " attempt=" + attempt + " " +
                error.GetType().Name + " 0x" + unchecked((uint)error.HResult).ToString("X8");
        }

        internal static void Record(string profile, string stage, Exception error, int attempt) {
            // Any failure while logging is swallowed, so Record never throws into the caller.
            try {
                string path = Path.Combine(profile, "startup.log");
                // At or over 16384 bytes, the old log is discarded. Otherwise the last 19 lines
                // plus the new one make 20.
                IEnumerable<string> kept = File.Exists(path) && new FileInfo(path).Length < 16384 ?
                    File.ReadAllLines(path).Reverse().Take(19).Reverse() : Enumerable.Empty<string>();
                // 로그 줄에는 URL·요청 본문·사용자 경로 대신 검색 가능한 코드만 둔다.
                File.WriteAllLines(path, kept.Concat(new[] { LogLine(stage, error, attempt) }));
            } catch { }
        }
    }
}
