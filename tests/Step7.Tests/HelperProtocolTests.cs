/*
 * Runs the built helper as a child process and drives its line protocol from start to end. First
 * comes a ready message, then one JSON reply per request line carrying the request id, a
 * parse-error reply that has no result, and finally quit, which ends the process. The check reply
 * is expected to report the COM class as unregistered and not creatable, with an error text, so
 * the test relies on a machine where that class is not registered.
 */
namespace Step7.Tests;

public class HelperProtocolTests
{
    [Fact]
    public void Helper_AnswersEachRequestLine_AndQuitEndsIt()
    {
        using var helper = new LineProcess("Step7ComHelper.dll");

        Assert.Equal("ready", helper.Read().GetProperty("type").GetString());

        // check runs here and reports what the platform answers.
        helper.Send("""{"id":1,"method":"check"}""");
        var check = helper.Read();
        Assert.Equal(1, check.GetProperty("id").GetInt32());
        var checkResult = check.GetProperty("result");
        Assert.False(checkResult.GetProperty("clsidRegistered").GetBoolean());
        Assert.False(checkResult.GetProperty("canCreate").GetBoolean());
        Assert.False(string.IsNullOrEmpty(checkResult.GetProperty("createError").GetString()));

        // Requests refused before COM; the blank line between them gets no reply.
        helper.Send("""{"id":2,"method":"generate","params":{"project":"P","program":"S7","block":""}}""");
        helper.Send("");
        // An empty blocks list is answered with success and an empty array. Replies arrive in
        // request order, so the next two Reads get ids 2 and 3.
        helper.Send("""{"id":3,"method":"generateBatch","params":{"project":"P","program":"S7","blocks":[]}}""");
        var generate = helper.Read();
        Assert.Equal(2, generate.GetProperty("id").GetInt32());
        Assert.Equal("blockName is required", generate.GetProperty("result").GetProperty("error").GetString());
        var batch = helper.Read();
        Assert.Equal(3, batch.GetProperty("id").GetInt32());
        Assert.True(batch.GetProperty("result").GetProperty("success").GetBoolean());
        Assert.Equal(0, batch.GetProperty("result").GetProperty("blocks").GetArrayLength());

        helper.Send("{not json");
        // A line that is not JSON is answered with an error at the top level instead of under
        // result.
        Assert.StartsWith("Parse error:", helper.Read().GetProperty("error").GetString());

        helper.Send("""{"id":4,"method":"noSuchMethod"}""");
        var unknown = helper.Read();
        Assert.Equal(4, unknown.GetProperty("id").GetInt32());
        Assert.Equal("Unknown method: noSuchMethod", unknown.GetProperty("result").GetProperty("error").GetString());

        helper.Send("""{"id":5,"method":"quit"}""");
        // After quit, the process must exit within the 10 s that WaitForExit allows.
        Assert.True(helper.WaitForExit());
    }
}
