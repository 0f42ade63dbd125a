using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MessagePack
{
    using System;
    
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();
        
        private GeneratedMessagePackResolver()
        {
        }
        
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }
        
        private static class FormatterCache<T>
        {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;
            
            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> closedTypeLookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(31)
            {
                { typeof(byte[][]), 0 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace[]), 1 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile[]), 2 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredImage[]), 3 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot[]), 4 },
                { typeof(string[]), 5 },
                { typeof(global::System.Collections.Generic.Dictionary<string, int>), 6 },
                { typeof(global::SimOs.Core.Dashboard.Assets.DashboardImageKind), 7 },
                { typeof(global::SimOs.Core.Dashboard.Flags.FlagType), 8 },
                { typeof(global::SimOs.Display.Contracts.SharedFramePixelFormat), 9 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegion), 10 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace), 11 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile), 12 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.BrokeredImage), 13 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot), 14 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.CloseSlotMessage), 15 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot), 16 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.FrameRequest), 17 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.HelloMessage), 18 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.LayoutAppliedMessage), 19 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.LogMessage), 20 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot), 21 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.OpenSlotMessage), 22 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot), 23 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.ProbeMessage), 24 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.ProbeResultMessage), 25 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.ReadyMessage), 26 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.SceneSnapshot), 27 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.SetLayoutMessage), 28 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.ShutdownMessage), 29 },
                { typeof(global::SimOs.Core.Dashboard.Isolation.SlotOpenedMessage), 30 },
            };
        
            internal static object GetFormatter(System.Type t)
            {
                int key;
                if (closedTypeLookup.TryGetValue(t, out key))
                {
                    switch (key)
                    {
                        case 0: return new global::MessagePack.Formatters.ArrayFormatter<byte[]>();
                        case 1: return new global::MessagePack.Formatters.ArrayFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace>();
                        case 2: return new global::MessagePack.Formatters.ArrayFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile>();
                        case 3: return new global::MessagePack.Formatters.ArrayFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredImage>();
                        case 4: return new global::MessagePack.Formatters.ArrayFormatter<global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot>();
                        case 5: return new global::MessagePack.Formatters.ArrayFormatter<string>();
                        case 6: return new global::MessagePack.Formatters.DictionaryFormatter<string, int>();
                        case 7: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Assets.DashboardImageKindFormatter();
                        case 8: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Flags.FlagTypeFormatter();
                        case 9: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Display.Contracts.SharedFramePixelFormatFormatter();
                        case 10: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegionFormatter();
                        case 11: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.BrokeredFontFaceFormatter();
                        case 12: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.BrokeredFontFileFormatter();
                        case 13: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.BrokeredImageFormatter();
                        case 14: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.CarProfileSnapshotFormatter();
                        case 15: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.CloseSlotMessageFormatter();
                        case 16: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.DeviceSnapshotFormatter();
                        case 17: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.FrameRequestFormatter();
                        case 18: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.HelloMessageFormatter();
                        case 19: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.LayoutAppliedMessageFormatter();
                        case 20: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.LogMessageFormatter();
                        case 21: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.NumberFormatSnapshotFormatter();
                        case 22: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.OpenSlotMessageFormatter();
                        case 23: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.OverlaySnapshotFormatter();
                        case 24: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.ProbeMessageFormatter();
                        case 25: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.ProbeResultMessageFormatter();
                        case 26: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.ReadyMessageFormatter();
                        case 27: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.SceneSnapshotFormatter();
                        case 28: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.SetLayoutMessageFormatter();
                        case 29: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.ShutdownMessageFormatter();
                        case 30: return new global::MessagePack.GeneratedMessagePackResolver.SimOs.Core.Dashboard.Isolation.SlotOpenedMessageFormatter();
                        default: return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 649
#pragma warning disable 1591

        internal class SimOs
        {
            internal class Core
            {
                internal class Dashboard
                {
                    internal class Isolation
                    {
                        internal class HitRegionCodec
                        {
                            internal sealed class WireRegionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegion>
                            {

                                public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegion value, global::MessagePack.MessagePackSerializerOptions options)
                                {
                                    if (value == null) 
                                    {
                                        writer.WriteNil();
                                        return;
                                    }
                                    
                                    global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                    writer.WriteArrayHeader(10);
                                    formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ComponentId, options);
                                    writer.Write(value.X);
                                    writer.Write(value.Y);
                                    writer.Write(value.Width);
                                    writer.Write(value.Height);
                                    writer.Write(value.Action);
                                    writer.Write(value.Layer);
                                    formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PodId, options);
                                    formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TargetBinding, options);
                                    formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.StepValue, options);
                                }

                                public global::SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegion Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                                {
                                    if (reader.TryReadNil()) 
                                    {
                                        return null;
                                    }

                                    options.Security.DepthStep(ref reader);
                                    global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                    var length = reader.ReadArrayHeader();
                                    var ____result = new global::SimOs.Core.Dashboard.Isolation.HitRegionCodec.WireRegion();

                                    for (int i = 0; i < length; i++)
                                    {
                                        switch (i)
                                        {
                                            case 0:
                                                ____result.ComponentId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                continue;
                                            case 1:
                                                ____result.X = reader.ReadDouble();
                                                continue;
                                            case 2:
                                                ____result.Y = reader.ReadDouble();
                                                continue;
                                            case 3:
                                                ____result.Width = reader.ReadDouble();
                                                continue;
                                            case 4:
                                                ____result.Height = reader.ReadDouble();
                                                continue;
                                            case 5:
                                                ____result.Action = reader.ReadInt32();
                                                continue;
                                            case 6:
                                                ____result.Layer = reader.ReadInt32();
                                                continue;
                                            case 7:
                                                ____result.PodId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                continue;
                                            case 8:
                                                ____result.TargetBinding = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                                continue;
                                            case 9:
                                                ____result.StepValue = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                                                continue;
                                            default:
                                                reader.Skip();
                                                continue;
                                        }
                                    }

                                    reader.Depth--;
                                    return ____result;
                                }
                            }
                        }

                        internal sealed class BrokeredFontFaceFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(6);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Family, options);
                                formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.Weights, options);
                                writer.Write(value.FaceWeight);
                                writer.Write(value.FaceIndex);
                                formatterResolver.GetFormatterWithVerify<uint[]>().Serialize(ref writer, value.AxisTags, options);
                                formatterResolver.GetFormatterWithVerify<float[]>().Serialize(ref writer, value.AxisValues, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __Family__ = default(string);
                                var __Weights__ = default(int[]);
                                var __FaceWeight__ = default(int);
                                var __FaceIndex__ = default(int);
                                var __AxisTags__ = default(uint[]);
                                var __AxisValues__ = default(float[]);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __Family__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            __Weights__ = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            __FaceWeight__ = reader.ReadInt32();
                                            continue;
                                        case 3:
                                            __FaceIndex__ = reader.ReadInt32();
                                            continue;
                                        case 4:
                                            __AxisTags__ = formatterResolver.GetFormatterWithVerify<uint[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 5:
                                            __AxisValues__ = formatterResolver.GetFormatterWithVerify<float[]>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace(__Family__, __Weights__, __FaceWeight__, __FaceIndex__, __AxisTags__, __AxisValues__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class BrokeredFontFileFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(2);
                                writer.Write(value.Bytes);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace[]>().Serialize(ref writer, value.Faces, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __Bytes__ = default(byte[]);
                                var __Faces__ = default(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace[]);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __Bytes__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                            continue;
                                        case 1:
                                            __Faces__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFace[]>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile(__Bytes__, __Faces__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class BrokeredImageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.BrokeredImage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.BrokeredImage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(3);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Assets.DashboardImageKind>().Serialize(ref writer, value.Kind, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Key, options);
                                writer.Write(value.Bytes);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.BrokeredImage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __Kind__ = default(global::SimOs.Core.Dashboard.Assets.DashboardImageKind);
                                var __Key__ = default(string);
                                var __Bytes__ = default(byte[]);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __Kind__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Assets.DashboardImageKind>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            __Key__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            __Bytes__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.BrokeredImage(__Kind__, __Key__, __Bytes__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class CarProfileSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot>
                        {
                            readonly global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Models.LovelyCarDataLedProfile> __ProfileCustomFormatter__ = new global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Models.LovelyCarDataLedProfile>();

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(4);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SimId, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CarId, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FallbackCarId, options);
                                __ProfileCustomFormatter__.Serialize(ref writer, value.Profile, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var ____result = new global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot();

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            ____result.SimId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            ____result.CarId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            ____result.FallbackCarId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            ____result.Profile = __ProfileCustomFormatter__.Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class CloseSlotMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.CloseSlotMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.CloseSlotMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                writer.WriteArrayHeader(1);
                                writer.Write(value.SlotId);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.CloseSlotMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                var length = reader.ReadArrayHeader();
                                var __SlotId__ = default(int);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __SlotId__ = reader.ReadInt32();
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.CloseSlotMessage(__SlotId__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class DeviceSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(6);
                                writer.Write(value.JoystickVersion);
                                writer.Write(value.DeviceVersion);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.NumericNames, options);
                                formatterResolver.GetFormatterWithVerify<double[]>().Serialize(ref writer, value.NumericValues, options);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.StringNames, options);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.StringValues, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var ____result = new global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot();

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            ____result.JoystickVersion = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            ____result.DeviceVersion = reader.ReadInt32();
                                            continue;
                                        case 2:
                                            ____result.NumericNames = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            ____result.NumericValues = formatterResolver.GetFormatterWithVerify<double[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            ____result.StringNames = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 5:
                                            ____result.StringValues = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class FrameRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.FrameRequest>
                        {
                            readonly global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Models.TelemetryData> __TelemetryCustomFormatter__ = new global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Models.TelemetryData>();

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.FrameRequest value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(11);
                                writer.Write(value.FrameNumber);
                                writer.Write(value.LayoutVersion);
                                writer.Write(value.HostUtcTicks);
                                writer.Write(value.HostTimestamp);
                                writer.Write(value.ActiveScreenIndex);
                                __TelemetryCustomFormatter__.Serialize(ref writer, value.Telemetry, options);
                                formatterResolver.GetFormatterWithVerify<double[]>().Serialize(ref writer, value.Numeric, options);
                                writer.Write(value.NumericLength);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.Strings, options);
                                writer.Write(value.StringLength);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.SceneSnapshot>().Serialize(ref writer, value.Scene, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.FrameRequest Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var ____result = new global::SimOs.Core.Dashboard.Isolation.FrameRequest();

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            ____result.FrameNumber = reader.ReadInt64();
                                            continue;
                                        case 1:
                                            ____result.LayoutVersion = reader.ReadInt32();
                                            continue;
                                        case 2:
                                            ____result.HostUtcTicks = reader.ReadInt64();
                                            continue;
                                        case 3:
                                            ____result.HostTimestamp = reader.ReadInt64();
                                            continue;
                                        case 4:
                                            ____result.ActiveScreenIndex = reader.ReadInt32();
                                            continue;
                                        case 5:
                                            ____result.Telemetry = __TelemetryCustomFormatter__.Deserialize(ref reader, options);
                                            continue;
                                        case 6:
                                            ____result.Numeric = formatterResolver.GetFormatterWithVerify<double[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 7:
                                            ____result.NumericLength = reader.ReadInt32();
                                            continue;
                                        case 8:
                                            ____result.Strings = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 9:
                                            ____result.StringLength = reader.ReadInt32();
                                            continue;
                                        case 10:
                                            ____result.Scene = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.SceneSnapshot>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class HelloMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.HelloMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.HelloMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(6);
                                writer.Write(value.ProtocolVersion);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.CultureName, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UiCultureName, options);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.FontFileNames, options);
                                formatterResolver.GetFormatterWithVerify<byte[][]>().Serialize(ref writer, value.FontFiles, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot>().Serialize(ref writer, value.NumberFormat, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.HelloMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __ProtocolVersion__ = default(int);
                                var __CultureName__ = default(string);
                                var __UiCultureName__ = default(string);
                                var __FontFileNames__ = default(string[]);
                                var __FontFiles__ = default(byte[][]);
                                var __NumberFormat__ = default(global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __ProtocolVersion__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __CultureName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            __UiCultureName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            __FontFileNames__ = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            __FontFiles__ = formatterResolver.GetFormatterWithVerify<byte[][]>().Deserialize(ref reader, options);
                                            continue;
                                        case 5:
                                            __NumberFormat__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.HelloMessage(__ProtocolVersion__, __CultureName__, __UiCultureName__, __FontFileNames__, __FontFiles__, __NumberFormat__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class LayoutAppliedMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.LayoutAppliedMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.LayoutAppliedMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(3);
                                writer.Write(value.SlotId);
                                writer.Write(value.LayoutVersion);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.LayoutAppliedMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __SlotId__ = default(int);
                                var __LayoutVersion__ = default(int);
                                var __Error__ = default(string);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __SlotId__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __LayoutVersion__ = reader.ReadInt32();
                                            continue;
                                        case 2:
                                            __Error__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.LayoutAppliedMessage(__SlotId__, __LayoutVersion__, __Error__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class LogMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.LogMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.LogMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(2);
                                writer.Write(value.Level);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Text, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.LogMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __Level__ = default(int);
                                var __Text__ = default(string);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __Level__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __Text__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.LogMessage(__Level__, __Text__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class NumberFormatSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(9);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NumberDecimalSeparator, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NumberGroupSeparator, options);
                                formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.NumberGroupSizes, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NegativeSign, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PositiveSign, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PercentSymbol, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PercentDecimalSeparator, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PercentGroupSeparator, options);
                                formatterResolver.GetFormatterWithVerify<int[]>().Serialize(ref writer, value.PercentGroupSizes, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __NumberDecimalSeparator__ = default(string);
                                var __NumberGroupSeparator__ = default(string);
                                var __NumberGroupSizes__ = default(int[]);
                                var __NegativeSign__ = default(string);
                                var __PositiveSign__ = default(string);
                                var __PercentSymbol__ = default(string);
                                var __PercentDecimalSeparator__ = default(string);
                                var __PercentGroupSeparator__ = default(string);
                                var __PercentGroupSizes__ = default(int[]);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __NumberDecimalSeparator__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            __NumberGroupSeparator__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            __NumberGroupSizes__ = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            __NegativeSign__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            __PositiveSign__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 5:
                                            __PercentSymbol__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 6:
                                            __PercentDecimalSeparator__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 7:
                                            __PercentGroupSeparator__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 8:
                                            __PercentGroupSizes__ = formatterResolver.GetFormatterWithVerify<int[]>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.NumberFormatSnapshot(__NumberDecimalSeparator__, __NumberGroupSeparator__, __NumberGroupSizes__, __NegativeSign__, __PositiveSign__, __PercentSymbol__, __PercentDecimalSeparator__, __PercentGroupSeparator__, __PercentGroupSizes__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class OpenSlotMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.OpenSlotMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.OpenSlotMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(7);
                                writer.Write(value.SlotId);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MappingName, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestEventName, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ResultEventName, options);
                                writer.Write(value.Width);
                                writer.Write(value.Height);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Display.Contracts.SharedFramePixelFormat>().Serialize(ref writer, value.PixelFormat, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.OpenSlotMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __SlotId__ = default(int);
                                var __MappingName__ = default(string);
                                var __RequestEventName__ = default(string);
                                var __ResultEventName__ = default(string);
                                var __Width__ = default(int);
                                var __Height__ = default(int);
                                var __PixelFormat__ = default(global::SimOs.Display.Contracts.SharedFramePixelFormat);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __SlotId__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __MappingName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            __RequestEventName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            __ResultEventName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            __Width__ = reader.ReadInt32();
                                            continue;
                                        case 5:
                                            __Height__ = reader.ReadInt32();
                                            continue;
                                        case 6:
                                            __PixelFormat__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Display.Contracts.SharedFramePixelFormat>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.OpenSlotMessage(__SlotId__, __MappingName__, __RequestEventName__, __ResultEventName__, __Width__, __Height__, __PixelFormat__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class OverlaySnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot>
                        {
                            readonly global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.BitePointOverlayState> __BitePointCustomFormatter__ = new global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.BitePointOverlayState>();
                            readonly global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.ClutchModeOverlayState> __ClutchModeCustomFormatter__ = new global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.ClutchModeOverlayState>();
                            readonly global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.SimpleValueOverlayState> __SimpleValueCustomFormatter__ = new global::SimOs.Core.Dashboard.Isolation.ContractlessFormatter<global::SimOs.Core.Dashboard.Overlays.SimpleValueOverlayState>();

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                writer.WriteArrayHeader(3);
                                __BitePointCustomFormatter__.Serialize(ref writer, value.BitePoint, options);
                                __ClutchModeCustomFormatter__.Serialize(ref writer, value.ClutchMode, options);
                                __SimpleValueCustomFormatter__.Serialize(ref writer, value.SimpleValue, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                var length = reader.ReadArrayHeader();
                                var ____result = new global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot();

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            ____result.BitePoint = __BitePointCustomFormatter__.Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            ____result.ClutchMode = __ClutchModeCustomFormatter__.Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            ____result.SimpleValue = __SimpleValueCustomFormatter__.Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class ProbeMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.ProbeMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.ProbeMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(2);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FilePath, options);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DevicePath, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.ProbeMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __FilePath__ = default(string);
                                var __DevicePath__ = default(string);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __FilePath__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            __DevicePath__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.ProbeMessage(__FilePath__, __DevicePath__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class ProbeResultMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.ProbeResultMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.ProbeResultMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                writer.WriteArrayHeader(2);
                                writer.Write(value.FileError);
                                writer.Write(value.DeviceError);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.ProbeResultMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                var length = reader.ReadArrayHeader();
                                var __FileError__ = default(int);
                                var __DeviceError__ = default(int);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __FileError__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __DeviceError__ = reader.ReadInt32();
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.ProbeResultMessage(__FileError__, __DeviceError__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class ReadyMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.ReadyMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.ReadyMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                writer.WriteArrayHeader(4);
                                writer.Write(value.ProtocolVersion);
                                writer.Write(value.ProcessId);
                                writer.Write(value.IsAppContainer);
                                writer.Write(value.IsLessPrivilegedAppContainer);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.ReadyMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                var length = reader.ReadArrayHeader();
                                var __ProtocolVersion__ = default(int);
                                var __ProcessId__ = default(int);
                                var __IsAppContainer__ = default(bool);
                                var __IsLessPrivilegedAppContainer__ = default(bool);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __ProtocolVersion__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __ProcessId__ = reader.ReadInt32();
                                            continue;
                                        case 2:
                                            __IsAppContainer__ = reader.ReadBoolean();
                                            continue;
                                        case 3:
                                            __IsLessPrivilegedAppContainer__ = reader.ReadBoolean();
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.ReadyMessage(__ProtocolVersion__, __ProcessId__, __IsAppContainer__, __IsLessPrivilegedAppContainer__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class SceneSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.SceneSnapshot>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.SceneSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(12);
                                formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, int>>().Serialize(ref writer, value.CycleStates, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Models.MeasurementPreferences>().Serialize(ref writer, value.MeasurementPreferences, options);
                                writer.Write(value.PopupVersion);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Popups.ActivePopup[]>().Serialize(ref writer, value.Popups, options);
                                writer.Write(value.OverlayVersion);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot[]>().Serialize(ref writer, value.Overlays, options);
                                writer.Write(value.FlagVersion);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Flags.FlagType>().Serialize(ref writer, value.Flag, options);
                                formatterResolver.GetFormatterWithVerify<global::System.DateTimeOffset?>().Serialize(ref writer, value.FlagActivatedAt, options);
                                formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.FlagActivatedTimestamp, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot>().Serialize(ref writer, value.Device, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot>().Serialize(ref writer, value.CarProfile, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.SceneSnapshot Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var ____result = new global::SimOs.Core.Dashboard.Isolation.SceneSnapshot();

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            ____result.CycleStates = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, int>>().Deserialize(ref reader, options);
                                            continue;
                                        case 1:
                                            ____result.MeasurementPreferences = formatterResolver.GetFormatterWithVerify<global::SimOs.Models.MeasurementPreferences>().Deserialize(ref reader, options);
                                            continue;
                                        case 2:
                                            ____result.PopupVersion = reader.ReadInt32();
                                            continue;
                                        case 3:
                                            ____result.Popups = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Popups.ActivePopup[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            ____result.OverlayVersion = reader.ReadInt32();
                                            continue;
                                        case 5:
                                            ____result.Overlays = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.OverlaySnapshot[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 6:
                                            ____result.FlagVersion = reader.ReadInt32();
                                            continue;
                                        case 7:
                                            ____result.Flag = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Flags.FlagType>().Deserialize(ref reader, options);
                                            continue;
                                        case 8:
                                            ____result.FlagActivatedAt = formatterResolver.GetFormatterWithVerify<global::System.DateTimeOffset?>().Deserialize(ref reader, options);
                                            continue;
                                        case 9:
                                            ____result.FlagActivatedTimestamp = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                                            continue;
                                        case 10:
                                            ____result.Device = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.DeviceSnapshot>().Deserialize(ref reader, options);
                                            continue;
                                        case 11:
                                            ____result.CarProfile = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.CarProfileSnapshot>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class SetLayoutMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.SetLayoutMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.SetLayoutMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(6);
                                writer.Write(value.SlotId);
                                writer.Write(value.LayoutVersion);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LayoutJson, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredImage[]>().Serialize(ref writer, value.Images, options);
                                formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile[]>().Serialize(ref writer, value.Fonts, options);
                                formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.AdmittedFamilies, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.SetLayoutMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __SlotId__ = default(int);
                                var __LayoutVersion__ = default(int);
                                var __LayoutJson__ = default(string);
                                var __Images__ = default(global::SimOs.Core.Dashboard.Isolation.BrokeredImage[]);
                                var __Fonts__ = default(global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile[]);
                                var __AdmittedFamilies__ = default(string[]);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __SlotId__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __LayoutVersion__ = reader.ReadInt32();
                                            continue;
                                        case 2:
                                            __LayoutJson__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        case 3:
                                            __Images__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredImage[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 4:
                                            __Fonts__ = formatterResolver.GetFormatterWithVerify<global::SimOs.Core.Dashboard.Isolation.BrokeredFontFile[]>().Deserialize(ref reader, options);
                                            continue;
                                        case 5:
                                            __AdmittedFamilies__ = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.SetLayoutMessage(__SlotId__, __LayoutVersion__, __LayoutJson__, __Images__, __Fonts__, __AdmittedFamilies__);
                                reader.Depth--;
                                return ____result;
                            }
                        }

                        internal sealed class ShutdownMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.ShutdownMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.ShutdownMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                writer.WriteArrayHeader(0);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.ShutdownMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                reader.Skip();
                                return new global::SimOs.Core.Dashboard.Isolation.ShutdownMessage();
                            }
                        }

                        internal sealed class SlotOpenedMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Isolation.SlotOpenedMessage>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Isolation.SlotOpenedMessage value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (value == null) 
                                {
                                    writer.WriteNil();
                                    return;
                                }
                                
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                writer.WriteArrayHeader(2);
                                writer.Write(value.SlotId);
                                formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Error, options);
                            }

                            public global::SimOs.Core.Dashboard.Isolation.SlotOpenedMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                if (reader.TryReadNil()) 
                                {
                                    return null;
                                }

                                options.Security.DepthStep(ref reader);
                                global::MessagePack.IFormatterResolver formatterResolver = options.Resolver;
                                var length = reader.ReadArrayHeader();
                                var __SlotId__ = default(int);
                                var __Error__ = default(string);

                                for (int i = 0; i < length; i++)
                                {
                                    switch (i)
                                    {
                                        case 0:
                                            __SlotId__ = reader.ReadInt32();
                                            continue;
                                        case 1:
                                            __Error__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                            continue;
                                        default:
                                            reader.Skip();
                                            continue;
                                    }
                                }

                                var ____result = new global::SimOs.Core.Dashboard.Isolation.SlotOpenedMessage(__SlotId__, __Error__);
                                reader.Depth--;
                                return ____result;
                            }
                        }
                    }

                    internal class Assets
                    {
                        internal sealed class DashboardImageKindFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Assets.DashboardImageKind>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Assets.DashboardImageKind value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                writer.Write((Int32)value);
                            }

                            public global::SimOs.Core.Dashboard.Assets.DashboardImageKind Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                return (global::SimOs.Core.Dashboard.Assets.DashboardImageKind)reader.ReadInt32();
                            }
                        }
                    }

                    internal class Flags
                    {
                        internal sealed class FlagTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Core.Dashboard.Flags.FlagType>
                        {

                            public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Core.Dashboard.Flags.FlagType value, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                writer.Write((Int32)value);
                            }

                            public global::SimOs.Core.Dashboard.Flags.FlagType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                            {
                                return (global::SimOs.Core.Dashboard.Flags.FlagType)reader.ReadInt32();
                            }
                        }
                    }
                }
            }

            internal class Display
            {
                internal class Contracts
                {
                    internal sealed class SharedFramePixelFormatFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::SimOs.Display.Contracts.SharedFramePixelFormat>
                    {

                        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::SimOs.Display.Contracts.SharedFramePixelFormat value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            writer.Write((Int32)value);
                        }

                        public global::SimOs.Display.Contracts.SharedFramePixelFormat Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            return (global::SimOs.Display.Contracts.SharedFramePixelFormat)reader.ReadInt32();
                        }
                    }
                }
            }
        }

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 649
#pragma warning restore 1591
    }
}
