/*
 * Defines the exception type raised for failures while updating client components, with an
 * optional inner cause.
 */
using ValraLor.Shared;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;

namespace ValraLor.Client.Utils;

internal sealed class ClientComponentUpdateException(string message, Exception? inner = null)
	: Exception(message, inner);
