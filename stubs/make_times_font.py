#!/usr/bin/python3
"""Stand-in for the Windows font Times New Roman (ImageTextHelper's default font): copies Debian's
Liberation Serif (fonts-liberation2, metric-compatible) under the family name "Times New Roman" into
~/.fonts, where SixLabors.Fonts' SystemFonts looks on Linux. Needs python3-fonttools."""
import os
from fontTools.ttLib import TTFont

SOURCE = "/usr/share/fonts/truetype/liberation2/LiberationSerif-Regular.ttf"
TARGET = os.path.join(os.path.expanduser("~"), ".fonts", "TimesNewRoman-StandIn.ttf")

font = TTFont(SOURCE)
names = {1: "Times New Roman", 2: "Regular", 4: "Times New Roman", 6: "TimesNewRomanPSMT", 16: "Times New Roman", 17: "Regular"}
for record in font["name"].names:
    if record.nameID in names:
        record.string = names[record.nameID]
os.makedirs(os.path.dirname(TARGET), exist_ok=True)
font.save(TARGET)
print("Times New Roman stand-in written to " + TARGET)
