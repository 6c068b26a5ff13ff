/*
 * Small enums naming access rights, user roles, event severities, text encodings and process data
 * directions.
 */
namespace galnoria.com.braroLia.Model;
using galnoria.com.braroLia.Codec;


public enum AccessRights { ReadOnly, WriteOnly, ReadWrite }
public enum UserRole { Observer, Maintenance, Specialist }
public enum EventType { Notification, Warning, Error }
/// <summary>
/// Picks the encoder that counts a text's bytes against a StringT's declared width.
/// </summary>
public enum StringEncoding { Ascii, Utf8 }
public enum ProcessDataDirection { In, Out }
