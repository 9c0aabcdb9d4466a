/*
 * Enumerations shared by the models and converters. Most are tagged with JsonStringEnumConverter,
 * so System.Text.Json writes and reads them by member name rather than by number.
 */
using System.Text.Json.Serialization;

namespace NorroLor.Models;

/// <summary>
/// For tagged enums the member names are the stored JSON form, so renaming a member changes what is
/// written and stops previously saved names from parsing.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TransportType { UDP, TCP, TLS }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SRTPMode { Disabled, Optional, Mandatory }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseTier { FREE, PRO, ENTERPRISE }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum IntegrationType { Odoo, HubSpot, Salesforce, Zoho, Custom }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BLFStatus { Available, Busy, Ringing, Offline, Unknown }

/// <summary>
/// Has no string converter attribute, so System.Text.Json writes it as its integer value and the
/// order of its members matters.
/// </summary>
public enum ProvisioningWSStatus { Disconnected, Connecting, Connected, Reconnecting }

/// <summary>
/// Also serialized as numbers by default, with Sent as 0 and Received as 1, so reordering the
/// members changes stored meaning.
/// </summary>
public enum SMSDirection { Sent, Received }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageChannel { SMS, WhatsApp }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CallDirection { Incoming, Outgoing, Internal }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BlockedNumberMatchType { Exact, Prefix, Contains, Regex }

/// <summary>
/// DialRuleConditionLabelConverter has a label for each current member. A member added here shows
/// its raw name until a label arm is added there.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DialRuleCondition { StartsWith, EndsWith, Contains, Equals, Regex, LengthEquals, LengthGreaterThan, LengthLessThan }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DialRuleAction { Remove, Replace, Prefix, Suffix }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AppTheme { Light, Dark, System }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BLFBarPosition { Floating, Top, Bottom }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PopupPosition { TopLeft, TopRight, BottomLeft, BottomRight, Center }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UpdateChannel { Stable, Testing }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PBXConnectionMode { Disabled, AMI, Agent }
