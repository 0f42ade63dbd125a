namespace SimOs.Helper
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SimOs.Helper.PipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SimOs.Helper.PipeResponse))]
    internal partial class HelperJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
