/*
 * An exception that carries only a message, with no inner exception.
 */
namespace ProxySwitcher.Core;

public sealed class UserVisibleException(string message) : Exception(message);
