/*
 * Declares the enumerations a session uses: its kind, live provider, audio
 * channel, caption track, minutes state, scenario, and whose turn a line belongs to.
 */

namespace ListenTranslate.Core;

public enum SessionKind { Lesson, Meeting }

public enum LiveProvider { Qwen, OpenAI }

public enum MeetingChannel { System, Microphone, Classroom }

public enum MeetingTrack { Original, Translation }

public enum MinutesState { Pending, Generating, Ready, Failed }

public enum Scenario { Class, InPerson, OnlineMeeting }

public enum Turn { Theirs, Mine }
