/*
 * Gathers standalone extension helpers: counting set flags, awaiting process exit, parsing hex
 * text to bytes, raising sync and async delegates, copying streams with progress, reading enum
 * descriptions, and casting or converting objects. None of them share state.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Models.Enums;

namespace SimOs.Core
{
	public static class Extensions
	{
		// FlagCount
		public static int FlagCount(this IxtadorComponentType targetEnum)
		{
			// Loads the enum's int value into a BitArray and counts the true bits, so 11 (bits 0,
			// 1 and 3 set) gives 3.
			return new System.Collections.BitArray(
				new[] { (int)targetEnum }
			).OfType<bool>().Count(x => x);
		}
		// System.Diagnostics.Process

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.WaitForExitAsync(System.Diagnostics.Process,System.Threading.CancellationToken)']/*" />
		public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
		{
			// Exit is checked before subscribing and again after it. A process that exits in
			// between still yields a completed task instead of one that never finishes.
			if (process.HasExited) return Task.CompletedTask;
			var tcs = new TaskCompletionSource<object>();

			// Exited fires only when EnableRaisingEvents is true.
			process.EnableRaisingEvents = true;
			process.Exited += (_, _) => tcs.TrySetResult(null!);

			// A default token is skipped, since it can never be canceled.
			if (cancellationToken != default)
				cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

			return process.HasExited ? Task.CompletedTask : tcs.Task;
		}

		// System.String

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.ToByteArray(System.String)']/*" />
		public static byte[] ToByteArray(this string input)
		{
			// Spaces are removed, and each remaining pair of hex digits becomes one byte, so "0A
			// FF" gives [0x0A, 0xFF]. An odd digit count makes Substring throw on the last pair,
			// and a non-hex pair makes Convert.ToByte throw.
			var nospace = input.Replace(" ", "");
			var finalBytes = new byte[nospace.Length / 2];
			for (int index = 0; index < nospace.Length; index += 2)
			{
				var hexString = nospace.Substring(index, 2);
				finalBytes[index / 2] = Convert.ToByte(hexString, 16);
			}
			return finalBytes;
		}

		// Action | EventHandler

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise(System.Action)']/*" />
		public static void Raise(this Action handler)
		{
			// Called through extension syntax, these methods also accept a null delegate, and the
			// null check turns that call into a no-op.
			handler?.Invoke();
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise``1(System.Action{``0},``0)']/*" />
		public static void Raise<T>(this Action<T> handler, T args)
		{
			handler?.Invoke(args);
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise``2(System.Action{``0,``1},``0,``1)']/*" />
		public static void Raise<T1, T2>(this Action<T1, T2> handler, T1 args1, T2 args2)
		{
			handler?.Invoke(args1, args2);
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise``3(System.Action{``0,``1,``2},``0,``1,``2)']/*" />
		public static void Raise<T1, T2, T3>(this Action<T1, T2, T3> handler, T1 args1, T2 args2, T3 args3)
		{
			handler?.Invoke(args1, args2, args3);
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise``4(System.Action{``0,``1,``2,``3},``0,``1,``2,``3)']/*" />
		public static void Raise<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> handler, T1 args1, T2 args2, T3 args3, T4 args4)
		{
			handler?.Invoke(args1, args2, args3, args4);
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.Raise``5(System.Action{``0,``1,``2,``3,``4},``0,``1,``2,``3,``4)']/*" />
		public static void Raise<T1, T2, T3, T4, T5>(this Action<T1, T2, T3, T4, T5> handler, T1 args1, T2 args2, T3 args3, T4 args4, T5 args5)
		{
			handler?.Invoke(args1, args2, args3, args4, args5);
		}

		// Func<Task>

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync(System.Func{System.Threading.Tasks.Task})']/*" />
		public static async Task RaiseAsync(this Func<Task> handler)
		{
			if (handler != null)
			{
				// Invoking a multicast Func directly returns only the last handler's task, so the
				// invocation list is split and every handler's task is awaited together. Each
				// handler runs synchronously until its first await before the next one starts.
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<Task>)del)()));
			}
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync``1(System.Func{``0,System.Threading.Tasks.Task},``0)']/*" />
		public static async Task RaiseAsync<T>(this Func<T, Task> handler, T args)
		{
			if (handler != null)
			{
				// Uses the same splitting as the parameterless form, and every handler receives
				// the same arguments.
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<T, Task>)del)(args)));
			}
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync``2(System.Func{``0,``1,System.Threading.Tasks.Task},``0,``1)']/*" />
		public static async Task RaiseAsync<T1, T2>(this Func<T1, T2, Task> handler, T1 args1, T2 args2)
		{
			if (handler != null)
			{
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<T1, T2, Task>)del)(args1, args2)));
			}
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync``3(System.Func{``0,``1,``2,System.Threading.Tasks.Task},``0,``1,``2)']/*" />
		public static async Task RaiseAsync<T1, T2, T3>(this Func<T1, T2, T3, Task> handler, T1 args1, T2 args2, T3 args3)
		{
			if (handler != null)
			{
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<T1, T2, T3, Task>)del)(args1, args2, args3)));
			}
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync``4(System.Func{``0,``1,``2,``3,System.Threading.Tasks.Task},``0,``1,``2,``3)']/*" />
		public static async Task RaiseAsync<T1, T2, T3, T4>(this Func<T1, T2, T3, T4, Task> handler, T1 args1, T2 args2, T3 args3, T4 args4)
		{
			if (handler != null)
			{
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<T1, T2, T3, T4, Task>)del)(args1, args2, args3, args4)));
			}
		}

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.RaiseAsync``5(System.Func{``0,``1,``2,``3,``4,System.Threading.Tasks.Task},``0,``1,``2,``3,``4)']/*" />
		public static async Task RaiseAsync<T1, T2, T3, T4, T5>(this Func<T1, T2, T3, T4, T5, Task> handler, T1 args1, T2 args2, T3 args3, T4 args4, T5 args5)
		{
			if (handler != null)
			{
				await Task.WhenAll(handler.GetInvocationList().Select(del => ((Func<T1, T2, T3, T4, T5, Task>)del)(args1, args2, args3, args4, args5)));
			}
		}

		// System.IO

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.CopyToAsync(System.IO.Stream,System.IO.Stream,System.Int32,System.IProgress{System.Int64},System.Threading.CancellationToken)']/*" />
		public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default)
		{
			// Calls without a progress argument bind to Stream's own instance CopyToAsync
			// overloads, because instance methods win over extensions. Only calls that pass
			// progress reach this method.
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (!source.CanRead)
				throw new ArgumentException("Has to be readable", nameof(source));
			if (destination == null)
				throw new ArgumentNullException(nameof(destination));
			if (!destination.CanWrite)
				throw new ArgumentException("Has to be writable", nameof(destination));
			if (bufferSize <= 0)
				throw new ArgumentOutOfRangeException(nameof(bufferSize));

			var buffer = new byte[bufferSize];
			long totalBytesRead = 0;
			int bytesRead;
			// Reads until ReadAsync returns 0 and writes only the bytes read. Progress gets the
			// running total, so 10,000 bytes through a 4096 buffer with full reads reports 4096,
			// 8192 and 10,000.
			while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
			{
				await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
				totalBytesRead += bytesRead;
				progress?.Report(totalBytesRead);
			}
		}

		// <T> :: System.Enum

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.GetDescription``1(``0)']/*" />
		public static string? GetDescription<T>(this T enumerationValue)
			where T : struct
		{
			// Throws for non-enum structs, since the struct constraint alone allows any value
			// type.
			Type type = enumerationValue.GetType();
			if (!type.IsEnum)
			{
				throw new ArgumentException("EnumerationValue must be be type 'Enum'", nameof(enumerationValue));
			}

			//Tries to find a DisplayAttribute for a potential friendly name
			//for the enum
			var value = enumerationValue.ToString();
			if (value == null)
				return null;

			// A flags combination such as "A, B" or an undefined number such as "5" matches no
			// member, so the ToString text is returned unchanged.
			var memberInfo = type.GetMember(value);
			if (memberInfo.Length == 0)
				return value;

			object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DisplayAttribute), false);
			if (attrs.Length == 0)
			{
				return value;
			}

			// Returns the attribute's Description, not its Name, so the result can be null when
			// only Name is set.
			var attribute = (DisplayAttribute)attrs[0];
			return attribute.Description;
		}

		// System.Object

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.CastObject``1(System.Object)']/*" />
		public static T CastObject<T>(object input)
		{
			// A plain cast unboxes only to the exact type, so a boxed long cast to int throws.
			return (T)input;
		}

		// System.Object

		/// <summary src="docs/SimOs.Core/Extensions.xml" path="//member[@name='M:SimOs.Core.Extensions.ConvertObject``1(System.Object)']/*" />
		public static T ConvertObject<T>(object input)
		{
			// Convert.ChangeType handles IConvertible values, so "42" becomes 42 for int. It uses
			// the current culture.
			return (T)Convert.ChangeType(input, typeof(T));
		}
	}
}
