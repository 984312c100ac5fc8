#!/bin/sh
# 启动替身后运行 数据备份.exe：./start.sh 1（完全备份）或 ./start.sh 2（差异备份），设置见 src/数据备份/App.config
set -e
cd "$(dirname "$0")"
data=/tmp/数据备份
mkdir -p $data/db $data/share $data/ftp
[ -f $data/db/db2.mdf ] || for db in db1 db2; do head -c 100000 /dev/urandom > $data/db/$db.mdf; done
dotnet build -v q src/数据备份 > /dev/null
/usr/bin/python3 stubs/sqlserver.py 14330 $data/db & sql=$!
/usr/bin/python3 -m pyftpdlib -i localhost -p 2121 -w -u backup -P backup -d $data/ftp 2> /dev/null & ftp=$!
trap 'kill $sql $ftp' EXIT
sleep 1
PATH="$PWD/stubs:$PATH" LANG=C.UTF-8 mono src/数据备份/bin/Debug/net48/数据备份.exe "$@" < /dev/null
