namespace SimOS.Helper
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SimOS.Helper.PipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SimOS.Helper.PipeResponse))]
    internal partial class HelperJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
