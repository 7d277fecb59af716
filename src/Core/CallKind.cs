/*
 * Enumerations naming call outcomes, automatic Dnd reasons and transfer kinds.
 */
namespace FentaNor.Core;

public enum CallKind { Outgoing, Incoming, Missed, NotAnsweredHere, Rejected, DndRejected, OutOfSchedule }

public enum DndAutoReason { None, Schedule, Lock, Sleep }

public enum TransferKind { Blind, Attended, Requested }
