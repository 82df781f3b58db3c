#!/bin/sh
# Stand-in for LibreOffice's Windows program soffice.com: runs Debian's LibreOffice (soffice) with the
# arguments it was given, so Recovery.FindLibreOffice finds it on PATH under its Windows name.
exec soffice "$@"
