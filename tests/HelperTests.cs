/*
 * Tests run the updater's command-line entry point and two helpers. They check the exact one-line
 * failure report for bad arguments and preflight input, and that a strict JSON parser and a token
 * comparer reject near-misses. Start runs Main in-process with console output captured, so each
 * test compares the whole trimmed output. Digest is a well-formed 64-character value for places
 * that need a valid one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace WBPortableUpdateV1 {
  public class HelperTests {
    private const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    // Main is reached through the assembly's entry point, as the program starts, with both output streams captured.
    private static string Start(params string[] args) {
      TextWriter output = Console.Out, error = Console.Error; StringWriter captured = new StringWriter();
      Console.SetOut(captured); Console.SetError(captured);
      // The streams are restored in finally, so a failed assertion cannot leave later tests
      // writing into this capture. Every case here must also return exit code 1.
      try { Assert.Equal(1, typeof(Transaction).Assembly.EntryPoint.Invoke(null, new object[] { args })); } finally { Console.SetOut(output); Console.SetError(error); }
      return captured.ToString().Trim();
    }

    [Theory]
    [InlineData("--plan-path")]
    [InlineData("--plan-path", "C:\\p", "--verbose", "1")]
    [InlineData("--plan-path", "C:\\p", "--plan-path", "C:\\q")]
    public void MalformedArgumentsStopBeforeAnythingIsLocked(params string[] args) {
      // The cases are an option with no value, an unrecognised option and a repeated option, and
      // all of them are rejected in the arguments phase.
      Assert.Equal("WB_UPDATE_FAILED phase=arguments code=ARGUMENTS_INVALID rollback=not-needed", Start(args));
    }

    [Theory]
    [InlineData("ARGUMENTS_REQUIRED", "--plan-path", "C:\\wb\\plan.json")]
    [InlineData("PLAN_DIGEST_INVALID", "--plan-path", "C:\\wb\\plan.json", "--expected-plan-sha256", "ABC", "--expected-user-data-root", "C:\\wb")]
    [InlineData("PATH_INVALID", "--plan-path", "C:\\wb\\plan.json", "--expected-plan-sha256", Digest, "--expected-user-data-root", "C:wb")]
    // On Linux GetFullPath never returns a drive path unchanged; the update itself runs on Windows.
    [InlineData("PATH_NOT_CANONICAL", "--plan-path", "C:\\wb\\plan.json", "--expected-plan-sha256", Digest, "--expected-user-data-root", "C:\\wb\\profile")]
    public void PreflightFailuresAreReportedWithTheirCode(string code, params string[] args) {
      // Each case gets one check further than the one before: required options are missing, then
      // the digest "ABC" is malformed, then the root "C:wb" is drive-relative, then the root is
      // reported as not canonical.
      Assert.Equal("WB_UPDATE_FAILED phase=preflight code=" + code + " rollback=not-needed", Start(args));
    }

    [Fact]
    public void StandardObjectIsDeserializedWithIntegersAsIntOrLong() {
      Dictionary<string, object> value = StrictJson.Parse(" {\"a\\u0062\": 1, \"big\": 638000000000000000, \"nested\": {\"list\": [true, null, -0.5e3, \"x\\\"\"]}}\r\n", new JavaScriptSerializer());
      Assert.Equal(1, value["ab"]); Assert.Equal(638000000000000000L, value["big"]); Assert.IsType<Dictionary<string, object>>(value["nested"]);
    }

    [Theory]
    [InlineData("[1]", "JSON_OBJECT_REQUIRED")]
    [InlineData("{\"a\": 1, \"a\": 2}", "JSON_NAME_REPEATED")]
    [InlineData("{\"a\": 1, \"\\u0061\": 2}", "JSON_NAME_REPEATED")]
    [InlineData("{\"a\": 1 /* note */}", "JSON_INVALID")]
    [InlineData("{'a': 1}", "JSON_INVALID")]
    [InlineData("{\"a\": [1, 2,]}", "JSON_INVALID")]
    [InlineData("{\"a\": 1,}", "JSON_INVALID")]
    [InlineData("{\"a\": 1} x", "JSON_INVALID")]
    [InlineData("{\"a\": 01}", "JSON_INVALID")]
    [InlineData("{\"a\": \"tab\there\"}", "JSON_INVALID")]
    [InlineData("{\"a\": {\"b\": {\"c\": 1}}}", "JSON_INVALID")]
    public void NonStandardJsonFails(string text, string code) {
      Assert.Equal(code, Assert.Throws<UpdateFailure>(() => StrictJson.Parse(text, new JavaScriptSerializer { RecursionLimit = 3 })).Message);
    }

    [Fact]
    public void TokensAreEqualOnlyWhenEveryCharacterMatches() {
      Assert.True(Native.EqualToken(Digest, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef"));
      // The strings differ at the first character, then at the last character, then in length, and
      // each must compare unequal.
      Assert.False(Native.EqualToken(Digest, "f" + Digest.Substring(1)));
      Assert.False(Native.EqualToken(Digest, Digest.Substring(0, 63) + "0"));
      Assert.False(Native.EqualToken(Digest, Digest.Substring(1)));
    }
  }
}
