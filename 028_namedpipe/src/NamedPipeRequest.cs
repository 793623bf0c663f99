/*
 * Abstract base for every request type sent through the pipe.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace namedpipe;
public abstract class NamedPipeRequest
{
}
