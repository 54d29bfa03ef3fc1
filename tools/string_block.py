#!/usr/bin/env python3
"""Writes the placeholder string block (src/Resources/StringBytes.bin) and the accessors that the code
calls but that stand nowhere (src/Resources/StringResources.Placeholders.cs).

The real texts are not in the repository. Each entry of the block reads as its accessor's own name
(padded with '_' to the entry's fixed length); an existing entry too short for its name reads as a
distinct token of its length. Entries listed in tools/string_values.tsv (name, tab, value) hold the
plainest value of the kind that the code parses there instead (an address on this machine, 0, a format,
a line break written \\n), or the literal of the code that they must meet; entries listed in
tools/string_joins.tsv (name, tab, other name or "{a}{b}") read as the text of the entry they must meet.
The phone page gets the texts of the accessors it names.

  python3 tools/string_block.py [NAMES_FILE]   NAMES_FILE: accessor names to add, one a line
"""
import json, os, re, sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
RES = os.path.join(ROOT, "src", "Resources")
GIVEN = ["StringResources.cs", "uqp.cs"]
OUT_CS = os.path.join(RES, "StringResources.Placeholders.cs")
OUT_BIN = os.path.join(RES, "StringBytes.bin")
VALUES = os.path.join(ROOT, "tools", "string_values.tsv")
TOKENS = os.path.join(ROOT, "tools", "string_tokens.tsv")
JOINS = os.path.join(ROOT, "tools", "string_joins.tsv")
# The phone page names routes and JSON keys as "text" /*Accessor*/: the accessor's text is written there.
PAGE = os.path.join(ROOT, "src", "AiSelection", "PhonePage.html")
ACCESSOR = re.compile(r"public static string (@?\w+)\(\)(?:\s*=>\s*|\s*\{[^}]*?return\s+)"
                      r"StringCache\[(\d+)\]\s*\?\?\s*DecodeString\((\d+),\s*(\d+),\s*(\d+)\)", re.S)


def accessors(path):
    if not os.path.exists(path):
        return []
    return [(m.group(1).lstrip("@"), int(m.group(2)), int(m.group(4)), int(m.group(5)))
            for m in ACCESSOR.finditer(open(path, encoding="utf-8").read())]


def main():
    given = [a for f in GIVEN for a in accessors(os.path.join(RES, f))]
    added = {a[0]: a[1] for a in accessors(OUT_CS)}
    known = {a[0] for a in given}
    if len(sys.argv) > 1:
        for name in open(sys.argv[1]).read().split():
            if name not in known and name not in added:
                added[name] = None
    values = {}
    if os.path.exists(VALUES):
        for line in open(VALUES, encoding="utf-8").read().splitlines():
            if "\t" in line and not line.startswith("#"):
                k, v = line.split("\t", 1)
                # \r, \n, \t and \\ stand for a carriage return, a line break, a tab and a backslash.
                values[k] = re.sub(r"\\([rnt\\])", lambda m: {"r": "\r", "n": "\n", "t": "\t", "\\": "\\"}[m.group(1)], v)
    joins = {}
    if os.path.exists(JOINS):
        for line in open(JOINS, encoding="utf-8").read().splitlines():
            if "\t" in line and not line.startswith("#"):
                k, v = line.split("\t", 1)
                joins[k] = v
    used = {a[1] for a in given} | {s for s in added.values() if s is not None}
    # A GetStringN or GetTextN keeps slot N; a named accessor (or a GetTextN whose N a GetStringN holds) takes a free slot.
    for name in sorted(added, key=lambda n: (not re.match(r"GetString\d+$", n), n)):
        if added[name] is None:
            m = re.match(r"Get(?:String|Text)(\d+)$", name)
            if m and int(m.group(1)) not in used:
                added[name] = int(m.group(1))
                used.add(added[name])
    free = (s for s in range(max(used) + 1, 10 ** 6))
    for name in sorted(added):
        if added[name] is None:
            added[name] = next(free)
    block = bytearray()
    tokens = {}

    # Every text the block holds as a name or a value, in lower case: a token is none of them.
    taken = {n.lower() for n in [a[0] for a in given] + list(added)} | {v.lower() for v in values.values()}

    def token(length):
        # A distinct filler for an entry shorter than its name: lower-case letters and digits only, so
        # no separator that the code parses ('~', '|', ':', ...) is in it; a digit first (no accessor
        # name starts with one), then letters without 'e' (so it never reads as a number). An entry of
        # one character takes a symbol that the code never splits or searches on, then a letter.
        if length == 0:
            return ""
        n = tokens.get(length, 0)
        while True:
            if length == 1:
                text = "^`!$&+<>@'[]zqjxkvwyhgfdbcmnplrsotuia"[n]
            else:
                assert n < 9 * 25 ** (length - 1), length
                text, rest = "123456789"[n % 9], n // 9
                for _ in range(length - 1):
                    text += "abcdfghijklmnopqrstuvwxyz"[rest % 25]
                    rest //= 25
            n += 1
            if text not in taken:
                break
        tokens[length] = n
        taken.add(text)
        return text

    def put(offset, text, length, pad=b" "):
        data = text.encode("utf-8")
        assert len(data) <= length, (text, length)
        data += pad * (length - len(data))
        if len(block) < offset + length:
            block.extend(b" " * (offset + length - len(block)))
        block[offset:offset + length] = data

    # A value holds its text for itself: a name that is the same ignoring case reads as a token.
    folded, twins = {v.lower(): k for k, v in values.items()}, {}

    def text_for(name, length, free=False):
        # Names that differ only in case (aqP, aqp) would make equal keys where the code compares
        # ignoring case: the later one reads as a distinct token of its length (listed in TOKENS),
        # at least 3 long where the entry's length is free (new entries).
        text = values.get(name, name)
        if len(text.encode("utf-8")) > length:
            return token(length)
        if name not in values and folded.get(name.lower(), name) != name:
            twins[name] = token(max(length, 3) if free else length)
            return twins[name]
        folded[text.lower()] = name
        return text

    texts = {}
    for name, slot, offset, length in given:
        # A name is padded with '_' (a trailing space would stay in a key or a variable name that the
        # code trims on the other side); a parsed value with spaces, which its parsers skip.
        texts[name] = text_for(name, length).encode("utf-8").ljust(length, b" " if name in values else b"_")
    for name in sorted(added, key=lambda n: added[n]):
        texts[name] = text_for(name, len(values.get(name, name).encode("utf-8")), True).encode("utf-8")

    def joined(name, seen=()):
        # A join reads as another entry's whole text ("aqq"), or as a text made of some ("{a}{b}").
        assert name not in seen, seen
        template = joins[name] if "{" in joins[name] or not re.fullmatch(r"\w+", joins[name]) else "{" + joins[name] + "}"

        def part(m):
            assert m.group(1) in texts, (name, m.group(1))
            return (joined(m.group(1), seen + (name,)) if m.group(1) in joins else texts[m.group(1)]).decode("utf-8")
        return re.sub(r"\{(\w+)\}", part, template).encode("utf-8")

    # An entry that names what another entry names reads as that one's whole text (JOINS).
    for name in joins:
        assert name in texts and (name in added or len(joined(name)) == len(texts[name])), name
        texts[name] = joined(name)
    # Every entry stays distinct, ignoring case, from all but the values and joins that must meet it;
    # a value is none of the names.
    seen = {}
    for name, data in texts.items():
        if name not in values and name not in joins:
            assert data.lower() not in seen, (name, seen.get(data.lower()))
            seen[data.lower()] = name
    for name, data in texts.items():
        if name in values and name not in joins and data:
            assert seen.get(data.lower(), name) == name, (name, seen[data.lower()])
    for name, slot, offset, length in given:
        put(offset, texts[name].decode("utf-8"), length)
    # New entries go into the free room after the first given run, then after the end of the block.
    starts = sorted((a[2], a[2] + a[3]) for a in given)
    cursor, limit = starts[0][1], None
    for (s, e), (ns, ne) in zip(starts, starts[1:]):
        if ns > e and limit is None and s < ns:
            cursor, limit = e, ns
            break
    lines = []
    for name in sorted(added, key=lambda n: added[n]):
        data = texts[name]
        if limit is not None and cursor + len(data) > limit:
            cursor, limit = max(len(block), starts[-1][1]), None
        put(cursor, data.decode("utf-8"), len(data))
        ident = ("@" + name) if name in KEYWORDS else name
        lines.append(f"        public static string {ident}() => StringCache[{added[name]}] ?? DecodeString({added[name]}, {cursor}, {len(data)});")
        cursor += len(data)
    slots = max([a[1] for a in given] + list(added.values())) + 1
    with open(TOKENS, "w", encoding="utf-8", newline="\n") as f:
        f.write("".join(f"{k}\t{v}\n" for k, v in twins.items()))
        f.write("".join(f"{k}\t{texts[k].decode('utf-8')}\n" for k in joins))
    page = open(PAGE, encoding="utf-8").read()
    page = re.sub(r'"(?:[^"\\]|\\.)*" /\*(\w+)\*/', lambda m: json.dumps(texts[m.group(1)].decode("utf-8"), ensure_ascii=False) + " /*" + m.group(1) + "*/", page)
    with open(PAGE, "w", encoding="utf-8", newline="\n") as f:
        f.write(page)
    with open(OUT_BIN, "wb") as f:
        f.write(bytes(block))
    with open(OUT_CS, "w", encoding="utf-8", newline="\n") as f:
        f.write("// Written by tools/string_block.py: the accessors that the code calls, in the form of the given ones.\n"
                "// Their entries in StringBytes.bin are placeholders (see the README), not the program's texts.\n"
                "namespace Resources\n{\n    internal partial class StringResources\n    {\n"
                f"        internal const int SlotCount = {slots};\n\n" + "\n".join(lines) + "\n    }\n}\n")


KEYWORDS = set("abstract as base bool break byte case catch char checked class const continue decimal default delegate do "
               "double else enum event explicit extern false finally fixed float for foreach goto if implicit in int "
               "interface internal is lock long namespace new null object operator out override params private "
               "protected public readonly ref return sbyte sealed short sizeof stackalloc static string struct switch "
               "this throw true try typeof uint ulong unchecked unsafe ushort using virtual void volatile while".split())

if __name__ == "__main__":
    main()
