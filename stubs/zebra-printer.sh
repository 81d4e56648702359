#!/bin/sh
# Stand-in for the label printer: starts CUPS and makes the queue Zebra, which writes each job
# as a PDF (cups-pdf) into the printing user's $HOME/PDF.
set -e
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p Zebra -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd
