/*
 * Wraps a JSON value as a response body; Wrap builds a JsonResponseBody, whose GetBody returns
 * that same object.
 */
using ZalmeZa.FileFormats;

public abstract class ResponseBody
{
    public abstract JSONObject GetBody();

    public static ResponseBody Wrap(JSONObject body) => new JsonResponseBody(body);

    public class JsonResponseBody : ResponseBody
    {
        public JSONObject Body;

        public JsonResponseBody(JSONObject body)
        {
            Body = body;
        }

        public override JSONObject GetBody()
        {
            return Body;
        }
    }
}
